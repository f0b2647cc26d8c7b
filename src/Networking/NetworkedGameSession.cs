using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking;
using Hellmets.Core.Simulation;
using Hellmets.Game;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using System;
using UnityEngine;

namespace Hellmets.Networking
{
    /// <summary>
    /// A match run by a game server: the server's hello brings the local player id and the world,
    /// every tick the local intent is sent and predicted here, and each authoritative snapshot is
    /// written back into the shared ring buffers, stepping again from there with the stored inputs.
    /// </summary>
    public class NetworkedGameSession : IGameSession
    {
        /// <summary>Connection key of a direct connect, when the server info has no join ticket.</summary>
        private const string DefaultJoinTicket = "hellmets";

        /// <summary>How many ticks the client predicts ahead of the newest snapshot after falling behind.</summary>
        private const int TickLead = 3;

        private readonly NetworkManager _networkManager;
        private readonly IConnectionInfoProvider _connectionInfoProvider;
        private readonly TickDriver _tickDriver;

        /// <summary>
        /// GameSessionController's ring buffers (indexed tick % 1024); rollbacks write into them.
        /// </summary>
        private readonly World[] _stateData;
        private readonly Intent[] _inputData;

        private readonly NetworkIdProvider _idProvider = new NetworkIdProvider();
        private Hellmets.Core.ECS.Simulation _simulation;

        // The newest authoritative snapshot that no tick has taken in yet; FlushFinalState hands it
        // out when the match ends before that.
        private SnapshotMessage _pendingSnapshot;
        private bool _started;
        private bool _gameOver;

        /// <summary>
        /// The renderer is driven by GameSessionController from the buffers; the session does not
        /// draw itself.
        /// </summary>
        public NetworkedGameSession(NetworkManager networkManager, IConnectionInfoProvider connectionInfoProvider,
            TickDriver tickDriver, World[] stateData, Intent[] inputData, WorldRenderer worldRenderer)
        {
            _networkManager = networkManager;
            _connectionInfoProvider = connectionInfoProvider;
            _tickDriver = tickDriver;
            _stateData = stateData;
            _inputData = inputData;
        }

        public int LocalPlayerId { get; private set; }
        public string MapName { get; private set; }

        /// <inheritdoc/>
        public event Action<World, int> WorldInitialized;

        /// <inheritdoc/>
        public event Action Started;

        /// <inheritdoc/>
        public event Action<MatchResult> GameOver;

        /// <summary>
        /// Raised after WorldInitialized, when the server has greeted this client.
        /// </summary>
        public event Action HelloReceived;

        public void Begin()
        {
            GameServerInfo serverInfo = _connectionInfoProvider.GetGameServerInfo();
            Debug.Log($"[GameSession] Connecting to game server {serverInfo.Ip}:{serverInfo.Port}");
            // Connect first: it closes an earlier connection, whose session then lets go of the
            // manager before this one subscribes.
            _networkManager.Connect(serverInfo.Ip, serverInfo.Port, serverInfo.JoinTicket ?? DefaultJoinTicket);
            _networkManager.MessageReceived += OnMessageReceived;
            _networkManager.Disconnected += OnDisconnected;
        }

        /// <inheritdoc/>
        public void DoStep(World world, Intent input)
        {
            input._tick = world._tick;
            _networkManager.SendToServer(new IntentMessage { Intent = input });
            SimulationStep.Run(_simulation, _idProvider, LocalPlayerId, world, input, null);
        }

        /// <summary>
        /// Takes in a snapshot older than this tick: its world goes into the buffer at its tick, and
        /// the ticks after it up to the previous one are stepped again with the inputs stored for them.
        /// </summary>
        public void PreTick(int tick)
        {
            if (_pendingSnapshot == null || _pendingSnapshot.Tick >= tick)
                return;

            int snapshotTick = _pendingSnapshot.Tick;
            ApplySnapshot(_pendingSnapshot);
            _pendingSnapshot = null;

            for (int t = snapshotTick + 1; t < tick; ++t)
            {
                World world = _stateData[t % 1024];
                world.CopyFrom(_stateData[(t + 1023) % 1024], t);
                // A slot still holding an older tick's input means none was recorded: step without input.
                Intent input = _inputData[t % 1024];
                if (input._tick != t)
                    input = new Intent { _tick = t, _playerId = (byte)LocalPlayerId };
                SimulationStep.Run(_simulation, _idProvider, LocalPlayerId, world, input, null);
            }
        }

        /// <inheritdoc/>
        public World FlushFinalState()
        {
            if (_pendingSnapshot == null)
                return null;

            World world = WithHeightMap(_pendingSnapshot);
            _pendingSnapshot = null;
            return world;
        }

        public void PostTick(int tick) { }

        private void OnMessageReceived(object message)
        {
            switch (message)
            {
                case HelloMessage hello:
                    OnHello(hello);
                    break;

                case StartGameMessage start:
                    OnStart(start);
                    break;

                case SnapshotMessage snapshot:
                    OnSnapshot(snapshot);
                    break;

                case MatchResultMessage result:
                    OnMatchResult(result);
                    break;
            }
        }

        private void OnHello(HelloMessage hello)
        {
            LocalPlayerId = hello.PlayerId;
            MapName = hello.MapName;
            // The server's lobby state replaces what a local match would make up.
            MatchData.Instance.PlayerData = hello.Players;
            _simulation = new Hellmets.Core.ECS.Simulation(Debug.Log, false, hello.TickRate);
            Debug.Log($"[GameSession] Hello from server: player {LocalPlayerId}, map {MapName}");

            WorldInitialized?.Invoke(hello.World, LocalPlayerId);
            HelloReceived?.Invoke();
        }

        private void OnStart(StartGameMessage start)
        {
            // Every client hears the start when anyone asks for it; only the first one counts.
            if (_started)
                return;

            _started = true;
            _tickDriver.CurrentTick = start.StartTick;
            Started?.Invoke();
        }

        private void OnSnapshot(SnapshotMessage snapshot)
        {
            _pendingSnapshot = snapshot;

            // A snapshot at or past the tick about to run means this client is behind: it continues
            // from the server's world a few ticks ahead of it, and the next PreTick steps up to there.
            if (_started && !_gameOver && snapshot.Tick >= _tickDriver.CurrentTick)
            {
                ApplySnapshot(snapshot);
                _tickDriver.CurrentTick = snapshot.Tick + 1 + TickLead;
            }
        }

        private void OnMatchResult(MatchResultMessage result)
        {
            if (_gameOver)
                return;

            _gameOver = true;
            Debug.Log($"Game over (server, winner: {result.WinnerId}, reason: {result.Reason})");
            GameOver?.Invoke(new MatchResult(result.WinnerId, result.Reason, result.Scores));
        }

        private void OnDisconnected(string reason)
        {
            _networkManager.MessageReceived -= OnMessageReceived;
            _networkManager.Disconnected -= OnDisconnected;
            if (!_gameOver)
                Debug.LogWarning($"[GameSession] Verbindung zum Spielserver getrennt: {reason}");
        }

        private void ApplySnapshot(SnapshotMessage snapshot)
        {
            _stateData[snapshot.Tick % 1024].CopyFrom(WithHeightMap(snapshot), snapshot.Tick);
        }

        /// <summary>
        /// Snapshots carry the height map only when it changed; otherwise the buffer's own array is
        /// kept, so the map renderer sees the same reference and does not redraw.
        /// </summary>
        private World WithHeightMap(SnapshotMessage snapshot)
        {
            if (snapshot.World._visualHeightMap == null)
                snapshot.World._visualHeightMap = _stateData[snapshot.Tick % 1024]._visualHeightMap;
            return snapshot.World;
        }
    }
}
