using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using System;
using UnityEngine;
using Hellmets.Game;
using System.Collections.Generic;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.ECS.Enums;

namespace Hellmets.Networking.Sessions
{
    /// <summary>
    /// An in-process offline match: the world is built by WorldFactory, there
    /// is no transport, and the local player is LocalPlayerId. Every
    /// simulation step runs right here on the calling thread.
    /// </summary>
    public class LocalGameSession : IGameSession
    {
        private readonly WeaponSetId _weaponSet;
        private readonly int _opponentCount; // gegnerische Basen (1..3); der Spieler ist immer Basis 1
        private readonly bool _botOpponents; // spielt die Gegnerbasis selbst mit (Anführer-KI)?
        private Hellmets.Core.ECS.Simulation _simulation;
        // The last world handed to DoStep -- read by PostTick for the result,
        // which works off any world without caring that it's the client's
        // predicted one rather than the server's authoritative state.
        private World _lastWorld;
        private bool _matchOver;

        public LocalGameSession(string mapName, WeaponSetId weaponSet, int opponentCount = 1, bool botOpponents = true)
        {
            MapName = mapName;
            _weaponSet = weaponSet;
            // Out-of-range values are clamped, so 0 becomes 1 and 5 becomes 3.
            _opponentCount = Mathf.Clamp(opponentCount, 1, 3);
            _botOpponents = botOpponents;
        }

        public IIdProvider IdProvider { get; private set; }
        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }

        /// <inheritdoc/>
        public event Action<World, int> WorldInitialized;

        /// <inheritdoc/>
        public event Action Started;

        /// <inheritdoc/>
        public event Action<MatchResult> GameOver;

        public void Begin()
        {
            LocalPlayerId = 1;

            // MatchData (sessions/players) is a singleton read by the HUD and
            // WorldRenderer -- the networked session fills it from the server's
            // lobby state instead.
            int playerCount = _opponentCount + 1;
            // Base 1 is the local human player; opponents get ids 2 up to playerCount, and are
            // bots only when _botOpponents is set.
            MatchData.Instance.PlayerData = new List<PlayerData>(playerCount);
            bool[] botFlags = new bool[playerCount];
            for (int i = 0; i < playerCount; ++i)
            {
                bool isBot = i > 0 && _botOpponents;
                botFlags[i] = isBot;
                MatchData.Instance.PlayerData.Add(new PlayerData
                {
                    Id = i + 1,
                    Name = isBot ? $"Bot {i}" : $"Player {i + 1}",
                    IsReady = true,
                    Team = (byte)(i + 1),
                });
            }

            // Built before WorldInitialized fires, so subscribers always receive a complete world.
            World world = WorldFactory.Build(MapName, playerCount, 2, _weaponSet, 19200, null, true, botFlags);

            IdProvider = new LocalIdProvider();
            _simulation = new Hellmets.Core.ECS.Simulation(Debug.Log, false, 64);

            // Init must run before Started, because OnStarted assumes the HUD and input are
            // already set up.
            WorldInitialized?.Invoke(world, LocalPlayerId);
            Started?.Invoke();
        }

        /// <inheritdoc/>
        public void DoStep(World world, Intent input)
        {
            SimulationStep.Run(_simulation, IdProvider, LocalPlayerId, world, input, null);
            _lastWorld = world;
        }

        public void PreTick(int tick) { }

        /// <summary>
        /// The simulation is synchronous with this tick, nothing can still
        /// be pending at the renderer.
        /// </summary>
        public World FlushFinalState() => null;

        /// <summary>
        /// Reports the match result once the last stepped world has one.
        /// One shot, then inert.
        /// </summary>
        public void PostTick(int tick)
        {
            // _lastWorld stays null until the first DoStep.
            if (_matchOver || _lastWorld == null)
                return;

            if (!_lastWorld.TryGetMatchResult(out byte winnerId, out var reason))
                return;

            _matchOver = true;
            Debug.Log($"Game over (local, winner: {winnerId}, reason: {reason})");
            GameOver?.Invoke(new MatchResult(winnerId, reason, _lastWorld.BuildScores()));
        }
    }
}
