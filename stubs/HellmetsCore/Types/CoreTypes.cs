// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System.Numerics;
using Hellmets.Core.ECS.Enums;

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
        public Vector2 _move;
        public Vector2 _aim;
        public bool _fire;
        public bool _switchHellmet;
        public bool _interact;
        public bool _setBoxOrder;
        public BoxOrderType _boxOrder;
    }

    public struct PredictionId
    {
        public int _tick;
        public byte _predictionId;
        public byte? _ownerId;
    }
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
        public short _x;
        public short _y;
        public ShortVector2(int x, int y) { _x = (short)x; _y = (short)y; }
    }
}
