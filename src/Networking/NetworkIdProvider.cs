/*
 * Applies the client-predicted part of a world's spawn and despawn events while a server decides
 * ids. Only projectile spawns, and projectile and item despawns, are acted on here, and all other
 * events are ignored. Each predicted projectile is spawned with entity id 0 and a PredictionId
 * made from tick, owner and a per-owner counter that restarts with every call.
 */
using System;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Networking
{
    public class NetworkIdProvider : IIdProvider
    {
        /// <summary>
        /// One counter per possible byte owner id, indexed directly by player id.
        /// </summary>
        private readonly byte[] _predictionIdPerOwner = new byte[256];

        public void ProcessSpawnsAndDespawns(World world)
        {
            // Resetting the counters on each call restarts numbering every tick, e.g. player 3
            // firing twice in one tick gets 1 and 2, and gets 1 again on the next tick.
            Array.Clear(_predictionIdPerOwner, 0, _predictionIdPerOwner.Length);

            ProcessPredictedSpawns(world);

            ProcessPredictedDestroys(world);
        }

        private void ProcessPredictedSpawns(World world)
        {
            foreach (SpawnEvent spawnEvent in world._spawnEvents)
            {
                switch (spawnEvent)
                {
                    case ProjectileSpawnEvent projectileSpawnEvent:
                        PredictionId predictionId = new PredictionId
                        {
                            _tick = world._tick,
                            _predictionId = 0,
                            _ownerId = null,
                        };
                        // Without an owning player the prediction id stays at 0 with no owner, and
                        // the counters are left as they are.
                        if (projectileSpawnEvent.PlayerId != null)
                        {
                            byte playerId = projectileSpawnEvent.PlayerId.Value;
                            predictionId = new PredictionId
                            {
                                _tick = world._tick,
                                _predictionId = ++_predictionIdPerOwner[playerId],
                                _ownerId = playerId,
                            };
                        }

                        // Entity id 0 is passed instead of one drawn from the world's pool.
                        world.SpawnProjectile(0,
                            projectileSpawnEvent.Position,
                            projectileSpawnEvent.LinearVelocity,
                            projectileSpawnEvent.Type,
                            predictionId,
                            projectileSpawnEvent.PlayerId ?? 0,
                            projectileSpawnEvent.OwnerIsSuper,
                            projectileSpawnEvent.FromTower);

                        continue;
                }
            }
        }

        private void ProcessPredictedDestroys(World world)
        {
            foreach (DespawnEvent despawnEvent in world._despawnEvents)
            {
                switch (despawnEvent)
                {
                    case ProjectileDespawnEvent projectileDespawnEvent:
                        world.DespawnProjectile(projectileDespawnEvent.EntityId);
                        continue;

                    case ItemDespawnEvent itemDespawnEvent:
                        world.DespawnItem(itemDespawnEvent.EntityId);
                        continue;
                }
            }
        }
    }
}
