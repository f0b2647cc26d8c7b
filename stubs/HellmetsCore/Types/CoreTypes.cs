// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Types
{
    public enum ItemType : byte { Ammo, Health, Pistol, Rifle, Shotgun, BazookaRocket, Granade, MortarShell, BigHeart }
    public enum ProjectileType : byte { Granade, Bazooka, Mortar }
    public enum WeaponType : byte { Fists, Pistol, Rifle, Shotgun, Bazooka, Granade, Mortar }
    public enum WeaponSetId : byte { Standard, Explosive }

    public struct Intent
    {
        public int _tick;
        public byte _playerId;
        public Vector2 _move, _aim;
        public bool _fire, _switchHellmet, _interact, _setBoxOrder;
        public BoxOrderType _boxOrder;
    }

    public struct PredictionId { public int _tick; public byte _predictionId; public byte? _ownerId; }
}

namespace Hellmets.Core.ECS.Enums
{
    public enum BoxOrderType : byte { Ammo, Health, Weapon1, Weapon2, Weapon3, Special }
    public enum VehicleType : byte { Tank }
}

namespace Hellmets.Core.ECS.MathTypes
{
    public struct ShortVector2
    {
        public short _x, _y;
        public ShortVector2(int x, int y) { _x = (short)x; _y = (short)y; }
    }
}

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class SpawnEvent { public Vector3 Position { get; set; } }
    public class ItemSpawnEvent : SpawnEvent { public ItemType Type { get; set; } public Vector3 LinearVelocity { get; set; } }
    public class VehicleSpawnEvent : SpawnEvent { public VehicleType Type { get; set; } }
    public class HellmetSpawnEvent : SpawnEvent { public byte PlayerId { get; set; } public bool IsSuperHellmet { get; set; } }
    public class BoxSpawnEvent : SpawnEvent { }
    public class ProjectileSpawnEvent : SpawnEvent
    {
        public Vector3 LinearVelocity { get; set; }
        public ProjectileType Type { get; set; }
        public byte? PlayerId { get; set; }
        public bool OwnerIsSuper { get; set; }
        public bool FromTower { get; set; }
    }
}

namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class DespawnEvent { public byte EntityId { get; set; } }
    public class ItemDespawnEvent : DespawnEvent { }
    public class VehicleDespawnEvent : DespawnEvent { }
    public class HellmetDespawnEvent : DespawnEvent { }
    public class ProjectileDespawnEvent : DespawnEvent { }
    public class BoxDespawnEvent : DespawnEvent { }
    public class TowerDespawnEvent : DespawnEvent { }
}

namespace Hellmets.Core.Networking.Types.Types
{
    public class PlayerData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsReady { get; set; }
        public byte Team { get; set; }
    }
}

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates
{
    public struct HitScanEvent
    {
        public Vector3 _origin, _direction;
        public float _length;
        public bool _isSurfaceHit, _isPrimary;
        public byte _playerId;
        public WeaponType _weaponType;
    }
}

namespace Hellmets.Core.Networking.Types.Lobby
{
    public enum EndGameReason : byte { TimeUp, LastBaseStanding, PlayersLeft }
    public class PlayerScore { public byte PlayerId { get; set; } public int Kills { get; set; } public int Deaths { get; set; } }
}

namespace Hellmets.Core.ECS
{
    public class Simulation
    {
        public Simulation(Action<string> log, bool isServer, int tickRate) => TickRate = tickRate > 0 ? tickRate : 64;
        public int TickRate { get; }
    }
}

namespace Hellmets.Core.Simulation
{
    public class TickDriver
    {
        float _accumulated;
        public TickDriver(int tickRate) => TickRate = tickRate;
        public event Action<int, float> OnTick, PostTick;
        public int TickRate { get; }
        public int CurrentTick { get; set; }
        public bool IsRunning { get; private set; }
        public void SetRunning(bool running) { IsRunning = running; if (!running) _accumulated = 0; }

        public void Update(float deltaTime)
        {
            if (!IsRunning) return;
            float step = 1f / TickRate;
            for (_accumulated += deltaTime; IsRunning && _accumulated >= step; CurrentTick++)
            {
                _accumulated -= step;
                OnTick?.Invoke(CurrentTick, step);
                PostTick?.Invoke(CurrentTick, step);
            }
        }
    }
}

namespace Hellmets.Core.Utils
{
    public static class Logger { public static void Log(string message) => Console.WriteLine(message); }
}
