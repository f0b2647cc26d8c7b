// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System.Numerics;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Types;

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
