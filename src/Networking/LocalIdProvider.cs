/*
 * Applies a world's queued spawn and despawn events when no server is involved. Spawns run first,
 * and each takes a fresh id from the world's free-id pool. Despawns then remove entities, and most
 * of them return their id to the pool. Both queues are cleared afterwards, so each event is
 * handled once. Because spawns run before returns within one call, an id freed in a pass can only
 * be reused by spawns in a later pass.
 */
using System;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Networking
{
    /// <summary>
    /// Assigns ids for spawns and despawns when no server is running; ids are
    /// taken from and returned to the world's free-id pool.
    /// </summary>
    public class LocalIdProvider : IIdProvider
    {
        /// <summary>
        /// The order matters: spawning before despawning keeps ids freed in this pass away from
        /// spawns in the same pass.
        /// </summary>
        public void ProcessSpawnsAndDespawns(World world)
        {
            ProcessSpawnEvents(world);
            ProcessDespawnEvents(world);
        }

        private void ProcessSpawnEvents(World world)
        {
            // Each case draws one id from the pool and spawns the matching entity with it. Event
            // types without a case are skipped, yet are still dropped by the Clear below.
            foreach (SpawnEvent spawnEvent in world._spawnEvents)
            {
                switch (spawnEvent)
                {
                    case ItemSpawnEvent itemSpawnEvent:
                    {
                        byte itemId = world.GetFreeId();
                        world.SpawnItem(itemId, itemSpawnEvent.Position, itemSpawnEvent.Type, itemSpawnEvent.LinearVelocity);
                        continue;
                    }

                    case VehicleSpawnEvent vehicleSpawnEvent:
                    {
                        byte vehicleId = world.GetFreeId();
                        world.SpawnVehicle(vehicleId, vehicleSpawnEvent.Position, vehicleSpawnEvent.Type);
                        continue;
                    }

                    case HellmetSpawnEvent hellmetSpawnEvent:
                    {
                        byte hellmetId = world.GetFreeId();
                        world.SpawnHellmet(hellmetId, hellmetSpawnEvent.PlayerId, hellmetSpawnEvent.Position, hellmetSpawnEvent.IsSuperHellmet);
                        continue;
                    }

                    case ProjectileSpawnEvent projectileSpawnEvent:
                    {
                        byte projectileId = world.GetFreeId();

                        // Offline there is no server to reconcile against, so the prediction id
                        // carries only the tick, with no owner or per-owner counter.
                        PredictionId predictionId = new PredictionId { _tick = world._tick };

                        world.SpawnProjectile(
                            projectileId,
                            projectileSpawnEvent.Position,
                            projectileSpawnEvent.LinearVelocity,
                            projectileSpawnEvent.Type,
                            predictionId,
                            projectileSpawnEvent.PlayerId ?? 0,
                            projectileSpawnEvent.OwnerIsSuper,
                            projectileSpawnEvent.FromTower);
                        continue;
                    }

                    case BoxSpawnEvent boxSpawnEvent:
                    {
                        byte boxId = world.GetFreeId();
                        world.SpawnBox(boxId, boxSpawnEvent.Position);
                        continue;
                    }
                }
            }

            // Clearing after the loop keeps the next tick from spawning the same entities again.
            world._spawnEvents.Clear();
        }

        private void ProcessDespawnEvents(World world)
        {
            // Despawns remove the entity and then return its id to the pool, so a later spawn can
            // take that id again.
            foreach (DespawnEvent despawnEvent in world._despawnEvents)
            {
                switch (despawnEvent)
                {
                    case ItemDespawnEvent itemDespawnEvent:
                        Console.WriteLine("Drin 123");
                        world.DespawnItem(itemDespawnEvent.EntityId);
                        world.ReturnFreeId(itemDespawnEvent.EntityId);
                        continue;

                    case VehicleDespawnEvent vehicleDespawnEvent:
                        world.DespawnVehicle(vehicleDespawnEvent.EntityId);
                        world.ReturnFreeId(vehicleDespawnEvent.EntityId);
                        continue;

                    case HellmetDespawnEvent hellmetDespawnEvent:
                        world.DespawnHellmet(hellmetDespawnEvent.EntityId);
                        world.ReturnFreeId(hellmetDespawnEvent.EntityId);
                        continue;

                    case ProjectileDespawnEvent projectileDespawnEvent:
                        world.DespawnProjectile(projectileDespawnEvent.EntityId);
                        world.ReturnFreeId(projectileDespawnEvent.EntityId);
                        continue;

                    case BoxDespawnEvent boxDespawnEvent:
                        world.DespawnBox(boxDespawnEvent.EntityId);
                        world.ReturnFreeId(boxDespawnEvent.EntityId);
                        continue;

                    case TowerDespawnEvent towerDespawnEvent:
                        world.DespawnTower(towerDespawnEvent.EntityId);
                        continue;
                }
            }

            world._despawnEvents.Clear();
        }
    }
}
