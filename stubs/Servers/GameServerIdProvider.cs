// Stand-in for the game server: plain LiteNetLib server that steps the core stand-in's simulation.
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;

namespace Servers
{
    public sealed class GameServerIdProvider : IIdProvider
    {
        public void ProcessSpawnsAndDespawns(World world)
        {
            foreach (SpawnEvent spawnEvent in world._spawnEvents)
            {
                switch (spawnEvent)
                {
                    case ItemSpawnEvent item: world.SpawnItem(world.GetFreeId(), item.Position, item.Type, item.LinearVelocity); break;
                    case VehicleSpawnEvent vehicle: world.SpawnVehicle(world.GetFreeId(), vehicle.Position, vehicle.Type); break;
                    case HellmetSpawnEvent hellmet: world.SpawnHellmet(world.GetFreeId(), hellmet.PlayerId, hellmet.Position, hellmet.IsSuperHellmet); break;
                    case ProjectileSpawnEvent projectile:
                        world.SpawnProjectile(world.GetFreeId(), projectile.Position, projectile.LinearVelocity, projectile.Type, new PredictionId { _tick = world._tick, _ownerId = projectile.PlayerId },
                            projectile.PlayerId ?? 0, projectile.OwnerIsSuper, projectile.FromTower);
                        break;
                    case BoxSpawnEvent box: world.SpawnBox(world.GetFreeId(), box.Position); break;
                }
            }
            world._spawnEvents.Clear();

            foreach (DespawnEvent despawnEvent in world._despawnEvents)
            {
                switch (despawnEvent)
                {
                    case ItemDespawnEvent item: world.DespawnItem(item.EntityId); world.ReturnFreeId(item.EntityId); break;
                    case VehicleDespawnEvent vehicle: world.DespawnVehicle(vehicle.EntityId); world.ReturnFreeId(vehicle.EntityId); break;
                    case HellmetDespawnEvent hellmet: world.DespawnHellmet(hellmet.EntityId); world.ReturnFreeId(hellmet.EntityId); break;
                    case ProjectileDespawnEvent projectile: world.DespawnProjectile(projectile.EntityId); world.ReturnFreeId(projectile.EntityId); break;
                    case BoxDespawnEvent box: world.DespawnBox(box.EntityId); world.ReturnFreeId(box.EntityId); break;
                    case TowerDespawnEvent tower: world.DespawnTower(tower.EntityId); break;
                }
            }
            world._despawnEvents.Clear();
        }
    }
}
