// Stand-in for the game server: plain LiteNetLib server that steps the core stand-in's simulation.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Hellmets.Core.ECS;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using LiteNetLib;

namespace Servers;

public sealed class GameServerSettings
{
    public int Port, HumanPlayers = 1, BotCount, MatchDurationMinutes = 5;
    public string MapName = "Prototype", JoinTicket;
    public byte WeaponSet;
    public byte[] Teams;
    public int MatchDurationTicks; // tests: when > 0 it replaces MatchDurationMinutes
}

public sealed class GameServer : IDisposable
{
    const int TickRate = 64;
    readonly GameServerSettings _settings;
    readonly EventBasedNetListener _listener = new();
    readonly NetManager _server;
    readonly Dictionary<NetPeer, int> _playerIds = new();
    readonly GameServerIdProvider _idProvider = new();
    readonly Stopwatch _clock = new();
    Simulation _simulation; World _world; Intent[] _intents; List<Intent>[] _pendingIntents; byte[,] _lastSentHeightMap; Thread _thread;
    volatile bool _running;
    bool _ticking, _matchOver; int _tick, _startTick;

    public GameServer(GameServerSettings settings)
    {
        _settings = settings;
        _server = new NetManager(_listener) { AutoRecycle = true, IPv6Enabled = false };
        _listener.ConnectionRequestEvent += OnConnectionRequest;
        _listener.PeerConnectedEvent += OnPeerConnected;
        _listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (!_playerIds.Remove(peer, out int playerId)) return;
            _intents[playerId - 1] = new Intent { _tick = -1 };
            _pendingIntents[playerId - 1].Clear();
            Log($"Player {playerId} disconnected: {info.Reason}");
        };
        _listener.NetworkReceiveEvent += (peer, reader, channel, method) => OnMessage(peer, NetworkMessages.Deserialize(reader.GetRemainingBytes()));
    }

    public int Port { get; private set; }

    public void Start()
    {
        int players = _settings.HumanPlayers + _settings.BotCount;
        var botFlags = new bool[players];
        Array.Fill(botFlags, true, _settings.HumanPlayers, _settings.BotCount);
        _world = WorldFactory.Build(_settings.MapName, players, 2, (WeaponSetId)_settings.WeaponSet, _settings.MatchDurationTicks > 0 ? _settings.MatchDurationTicks : _settings.MatchDurationMinutes * 60 * TickRate, _settings.Teams, true, botFlags);
        Array.Fill(_intents = new Intent[players], new Intent { _tick = -1 });
        _pendingIntents = Array.ConvertAll(_intents, _ => new List<Intent>());
        _simulation = new Simulation(Log, true, TickRate);
        if (!_server.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, _settings.Port)) throw new InvalidOperationException($"Game server cannot listen on 127.0.0.1:{_settings.Port}");
        (Port, _running) = (_server.LocalPort, true);
        _clock.Start();
        (_thread = new Thread(Loop) { IsBackground = true, Name = "GameServer:" + Port }).Start();
    }

    public void Dispose() { _running = false; if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(); _server.Stop(); }

    public static int RunAlone(string[] args)
    {
        var settings = new GameServerSettings { Port = -1 };
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": settings.Port = int.Parse(args[i + 1]); break;
                case "--map": settings.MapName = args[i + 1]; break;
                case "--players": settings.HumanPlayers = int.Parse(args[i + 1]); break;
                case "--bots": settings.BotCount = int.Parse(args[i + 1]); break;
                default: settings.Port = -1; i = args.Length; break;
            }
        if (settings.Port < 0 || args.Length % 2 != 0) { Console.Error.WriteLine("Usage: gameserver --port N [--map M] [--players N] [--bots N]"); return 2; }
        using var server = new GameServer(settings);
        server.Start();
        Console.WriteLine($"Game server listening on 127.0.0.1:{server.Port}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
        stop.Wait();
        return 0;
    }

    static void Log(string message) => Console.WriteLine("[GameServer] " + message);

    void Loop()
    {
        while (_running)
        {
            _server.PollEvents();
            while (_ticking && _tick < _startTick + (int)(_clock.Elapsed.TotalSeconds * TickRate)) Step();
            Thread.Sleep(1);
        }
    }

    void OnConnectionRequest(ConnectionRequest request)
    {
        int playerId = 1;
        while (playerId <= _settings.HumanPlayers && _playerIds.ContainsValue(playerId)) ++playerId;
        if (playerId > _settings.HumanPlayers) { request.Reject(); Log("Connection refused: all player slots taken"); return; }
        NetPeer peer = request.AcceptIfKey(_settings.JoinTicket ?? "hellmets");
        if (peer != null) _playerIds[peer] = playerId; else Log("Connection refused: wrong key");
    }

    void OnPeerConnected(NetPeer peer)
    {
        int playerId = _playerIds[peer];
        Log($"Player {playerId} connected from {peer}");
        var players = new List<PlayerData>();
        for (int i = 0; i < _intents.Length; ++i)
            players.Add(new PlayerData { Id = i + 1, Name = i < _settings.HumanPlayers ? $"Player {i + 1}" : $"Bot {i + 1 - _settings.HumanPlayers}", IsReady = true, Team = _settings.Teams?[i] ?? (byte)(i + 1) });
        Send(peer, new HelloMessage { PlayerId = playerId, MapName = string.IsNullOrEmpty(_settings.MapName) ? "Prototype" : _settings.MapName, World = _world, Players = players, TickRate = TickRate });
        _lastSentHeightMap = _world._visualHeightMap;
        if (_ticking) Send(peer, new StartGameMessage { StartTick = _tick });
    }

    void OnMessage(NetPeer peer, object message)
    {
        if (!_playerIds.TryGetValue(peer, out int playerId)) return;
        if (message is StartGameMessage && !_ticking && !_matchOver)
        {
            _ticking = true;
            _startTick = _tick - (int)(_clock.Elapsed.TotalSeconds * TickRate);
            Log($"Match started by player {playerId} at tick {_tick}");
            SendToAll(new StartGameMessage { StartTick = _tick });
        }
        else if (message is IntentMessage intentMessage)
        {
            Intent intent = intentMessage.Intent;
            intent._playerId = (byte)playerId;
            _pendingIntents[playerId - 1].Add(intent);
        }
    }

    // Each client's intent is applied at the tick it was made for (a late one at the next step), so a shot
    // has the tick here that the client predicted it at; the last intent holds until a newer one is due.
    void TakeDueIntents()
    {
        for (int i = 0; i < _intents.Length; ++i)
            for (List<Intent> pending = _pendingIntents[i]; pending.Count > 0 && pending[0]._tick <= _tick; pending.RemoveAt(0))
            {
                Intent intent = pending[0], previous = _intents[i];
                // One-shot presses of intents taken in the same step are kept.
                intent._switchHellmet |= previous._switchHellmet;
                intent._interact |= previous._interact;
                if (previous._setBoxOrder && !intent._setBoxOrder) (intent._setBoxOrder, intent._boxOrder) = (true, previous._boxOrder);
                _intents[i] = intent;
            }
    }

    void Step()
    {
        _world._tick = _tick;
        TakeDueIntents();
        SimulationStep.Run(_simulation, _idProvider, 0, _world, default, _intents);
        for (int i = 0; i < _intents.Length; ++i) _intents[i]._switchHellmet = _intents[i]._interact = _intents[i]._setBoxOrder = false;
        bool over = _world.TryGetMatchResult(out byte winnerId, out EndGameReason reason);
        if (over || _tick % 2 == 0)
        {
            // The height map travels only when the simulation replaced it.
            byte[,] heightMap = _world._visualHeightMap;
            if (ReferenceEquals(heightMap, _lastSentHeightMap)) _world._visualHeightMap = null;
            SendToAll(new SnapshotMessage { Tick = _tick, World = _world });
            _world._visualHeightMap = _lastSentHeightMap = heightMap;
        }
        if (over)
        {
            SendToAll(new MatchResultMessage { WinnerId = winnerId, Reason = reason, Scores = _world.BuildScores() });
            Log($"Match over at tick {_tick}: winner {winnerId}, {reason}");
            (_ticking, _matchOver) = (false, true);
        }
        ++_tick;
    }

    static void Send(NetPeer peer, object message) => peer.Send(NetworkMessages.Serialize(message), DeliveryMethod.ReliableOrdered);

    void SendToAll(object message)
    {
        byte[] data = NetworkMessages.Serialize(message);
        foreach (NetPeer peer in _playerIds.Keys) if (peer.ConnectionState == ConnectionState.Connected) peer.Send(data, DeliveryMethod.ReliableOrdered);
    }
}

// Free ids for spawns, taken back on despawn (towers keep theirs). Shots are numbered per owner and tick
// (1, 2, ...), as the client's NetworkIdProvider numbers its predicted ones, so the two can be matched.
public sealed class GameServerIdProvider : IIdProvider
{
    readonly byte[] _shotsPerOwner = new byte[256];

    public void ProcessSpawnsAndDespawns(World world)
    {
        Array.Clear(_shotsPerOwner);
        foreach (SpawnEvent spawn in world._spawnEvents)
            switch (spawn)
            {
                case ItemSpawnEvent item: world.SpawnItem(world.GetFreeId(), item.Position, item.Type, item.LinearVelocity); break;
                case VehicleSpawnEvent vehicle: world.SpawnVehicle(world.GetFreeId(), vehicle.Position, vehicle.Type); break;
                case HellmetSpawnEvent hellmet: world.SpawnHellmet(world.GetFreeId(), hellmet.PlayerId, hellmet.Position, hellmet.IsSuperHellmet); break;
                case ProjectileSpawnEvent projectile:
                    world.SpawnProjectile(world.GetFreeId(), projectile.Position, projectile.LinearVelocity, projectile.Type, new PredictionId { _tick = world._tick, _ownerId = projectile.PlayerId, _predictionId = projectile.PlayerId is byte owner ? ++_shotsPerOwner[owner] : (byte)0 },
                        projectile.PlayerId ?? 0, projectile.OwnerIsSuper, projectile.FromTower);
                    break;
                case BoxSpawnEvent box: world.SpawnBox(world.GetFreeId(), box.Position); break;
            }
        world._spawnEvents.Clear();
        foreach (DespawnEvent despawn in world._despawnEvents)
        {
            byte id = despawn.EntityId;
            switch (despawn)
            {
                case ItemDespawnEvent: world.DespawnItem(id); break;
                case VehicleDespawnEvent: world.DespawnVehicle(id); break;
                case HellmetDespawnEvent: world.DespawnHellmet(id); break;
                case ProjectileDespawnEvent: world.DespawnProjectile(id); break;
                case BoxDespawnEvent: world.DespawnBox(id); break;
                case TowerDespawnEvent: world.DespawnTower(id); continue;
                default: continue;
            }
            world.ReturnFreeId(id);
        }
        world._despawnEvents.Clear();
    }
}
