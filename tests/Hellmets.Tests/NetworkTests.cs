using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Threading;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Simulation;
using Hellmets.Game;
using Hellmets.Host;
using Hellmets.Networking;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using Hellmets.UI.Screens;
using LiteNetLib;
using Servers;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Vector3 = System.Numerics.Vector3;
using Vector2 = System.Numerics.Vector2;

namespace Hellmets.Tests;

/// <summary>
/// The networked match against the game server stand-in: through the game scene, and the
/// session's snapshot rules against a scripted server.
/// </summary>
public class NetworkTests
{
    public NetworkTests() => EngineLoop.Reset();

    private static void Until(Func<bool> done, Action pump)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            pump();
            Thread.Sleep(15);
        }
    }

    private static Vector3 LocalHellmet(World world, int playerId)
    {
        BaseState playerBase = world._bases[playerId - 1];
        var hellmet = new HellmetState();
        Assert.NotEqual(-1, world.GetHellmetById(playerBase._hellmetIds[playerBase._activeHellmetIndex], ref hellmet));
        return hellmet._position;
    }

    [Fact]
    public void DirectConnect_ThroughTheGameScene_PlaysTheServersMatch()
    {
        using var server = new GameServer(new GameServerSettings { Port = 0, BotCount = 1, MatchDurationTicks = 3 * 64 });
        server.Start();
        Reflex.Core.Container container = HostScenes.CreateRoot();
        HostScenes.RegisterAll();
        HostScenes.LoadGame();
        var network = container.Resolve<NetworkManager>();
        var snapshots = new List<SnapshotMessage>();
        network.MessageReceived += message => { if (message is SnapshotMessage snapshot) snapshots.Add(snapshot); };
        EngineLoop.RunFrame();
        Input.PressKey(KeyCode.Space);
        EngineLoop.RunFrame();
        VisualElement hud = UnityEngine.Object.FindFirstObjectByType<HUD>().GetComponent<UIDocument>().rootVisualElement;
        Button ButtonOf(string text) => hud.Query<Button>().ToList().First(button => button.text == text);
        var address = hud.Q<TextField>("ip-port");
        Action frame = () => EngineLoop.RunFrame();

        // Without a port, GameSessionController's own split fails, as the first commit has it (the
        // engine may log it instead, as Unity does); nothing connects.
        address.value = "127.0.0.1";
        Exception error = Record.Exception(() => ButtonOf("Verbinden").Click());
        Assert.True(error is null or IndexOutOfRangeException, error?.ToString());
        Assert.False(network.IsConnected);

        address.value = "127.0.0.1:" + server.Port;
        ButtonOf("Verbinden").Click();
        Until(() => address.resolvedStyle.display == DisplayStyle.None, frame);
        Assert.Equal(DisplayStyle.Flex, ButtonOf("Start").resolvedStyle.display);
        Assert.Equal(1, MatchData.Instance.LocalBaseId);
        Assert.Empty(snapshots);

        Input.SetKey(KeyCode.W, true);
        ButtonOf("Start").Click();
        VisualElement end = UnityEngine.Object.FindFirstObjectByType<EndScreen>().GetComponent<UIDocument>().rootVisualElement;
        Until(() => end.Q<Label>(className: "panel-header").text != "", frame);
        Vector3 from = LocalHellmet(snapshots[0].World, 1), to = LocalHellmet(snapshots[^1].World, 1);
        Assert.True(Vector3.Distance(from, to) > 3f, $"hellmet went from {from} to {to}");
        Assert.Equal("Unentschieden", end.Q<Label>(className: "panel-header").text);
        Assert.Equal("Die Zeit ist abgelaufen.", end.Q<Label>(className: "end-reason").text);
        network.Disconnect();
    }

    [Fact]
    public void StoredAllocation_StartsTheSessionAtOnce_WithItsTicket()
    {
        using var server = new GameServer(new GameServerSettings { Port = 0, JoinTicket = "ticket" });
        server.Start();
        Reflex.Core.Container container = HostScenes.CreateRoot();
        container.Resolve<IConnectionInfoProvider>().SetGameServerInfo(new GameServerInfo { Ip = "127.0.0.1", Port = server.Port, JoinTicket = "ticket" });
        HostScenes.RegisterAll();
        HostScenes.LoadGame();
        Until(() => MatchData.Instance.LocalBaseId == 1, () => EngineLoop.RunFrame());
        Assert.True(container.Resolve<NetworkManager>().IsConnected);
        container.Resolve<NetworkManager>().Disconnect();
    }

    private sealed class ServerInfo : IConnectionInfoProvider
    {
        private GameServerInfo _info;
        public GameServerInfo GetGameServerInfo() => _info;
        public void SetGameServerInfo(GameServerInfo info) => _info = info;
    }

    [Fact]
    public void Snapshot_RollsBackAndStepsAgainWithTheStoredInputs()
    {
        new GameObject("MatchData").AddComponent<MatchData>();
        var listener = new EventBasedNetListener();
        var fakeServer = new NetManager(listener) { AutoRecycle = true, IPv6Enabled = false };
        NetPeer peer = null;
        listener.ConnectionRequestEvent += request => request.AcceptIfKey("hellmets");
        listener.PeerConnectedEvent += connected => peer = connected;
        fakeServer.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        void Send(object message) => peer.Send(NetworkMessages.Serialize(message), DeliveryMethod.ReliableOrdered);

        // The client side as GameSessionController runs it.
        var network = new NetworkManager();
        var ticks = new TickDriver(64);
        var states = new World[1024];
        var inputs = new Intent[1024];
        var info = new ServerInfo();
        info.SetGameServerInfo(new GameServerInfo { Ip = "127.0.0.1", Port = fakeServer.LocalPort });
        var session = new NetworkedGameSession(network, info, ticks, states, inputs, null);
        var results = new List<MatchResult>();
        World flushed = null;
        int snapshots = 0;
        Vector2 move = default;
        session.WorldInitialized += (world, playerId) => { for (int i = 0; i < 1024; ++i) { states[i] = world.Clone(); inputs[i] = new Intent { _tick = -1 }; } };
        session.Started += () => ticks.SetRunning(true);
        session.GameOver += result => { results.Add(result); flushed = session.FlushFinalState(); };
        ticks.OnTick += (tick, deltaTime) =>
        {
            session.PreTick(tick);
            states[tick % 1024].CopyFrom(states[(tick + 1023) % 1024], tick);
            var input = new Intent { _tick = tick, _playerId = 1, _move = move };
            session.DoStep(states[tick % 1024], input);
            inputs[tick % 1024] = input;
        };
        network.MessageReceived += message => snapshots += message is SnapshotMessage ? 1 : 0;
        Action pump = () => { fakeServer.PollEvents(); network.Poll(); };
        try
        {
            session.Begin();
            Until(() => peer != null, pump);
            World initial = WorldFactory.Build("Prototype", 2, 2, default, 19200, null, true, new bool[2]);
            var players = new List<PlayerData> { new PlayerData { Id = 1, Name = "A", Team = 1 }, new PlayerData { Id = 2, Name = "B", Team = 2 } };
            Send(new HelloMessage { PlayerId = 1, MapName = "Prototype", World = initial, Players = players, TickRate = 64 });
            Send(new StartGameMessage { StartTick = 0 });
            Until(() => ticks.IsRunning, pump);
            Assert.Equal("B", MatchData.Instance.PlayerData[1].Name);

            move = new Vector2(0.6f, 0.8f);
            for (int i = 0; i < 10; ++i) ticks.Update(1f / 64f);
            Vector3 predicted = LocalHellmet(states[9], 1);

            // The server saw the hellmet a step further at tick 3; slot 6 holds no input for tick 6.
            World authoritative = states[3].Clone();
            int index = authoritative._hellmets.FindIndex(h => h._playerId == 1);
            HellmetState hellmet = authoritative._hellmets[index];
            hellmet._position += new Vector3(1f, 0f, 1f);
            authoritative._hellmets[index] = hellmet;
            inputs[6]._tick = -1;
            World expected = authoritative.Clone();
            var simulation = new Hellmets.Core.ECS.Simulation(null, false, 64);
            for (int t = 4; t <= 9; ++t)
            {
                expected.CopyFrom(expected, t);
                SimulationStep.Run(simulation, new NetworkIdProvider(), 1, expected, t == 6 ? new Intent { _tick = t, _playerId = 1 } : inputs[t], null);
            }

            authoritative._visualHeightMap = null;
            Send(new SnapshotMessage { Tick = 3, World = authoritative });
            Until(() => snapshots == 1, pump);
            ticks.Update(1f / 64f);
            Assert.Equal(hellmet._position, LocalHellmet(states[3], 1));
            Assert.Same(states[2]._visualHeightMap, states[3]._visualHeightMap);
            Assert.Equal(LocalHellmet(expected, 1), LocalHellmet(states[9], 1));
            Assert.NotEqual(predicted, LocalHellmet(states[9], 1));
            Assert.Equal(11, ticks.CurrentTick);

            // A snapshot ahead of the client moves it forward; the last one is flushed; one result counts.
            World ahead = states[10].Clone();
            ahead.CopyFrom(states[10], 40);
            Send(new SnapshotMessage { Tick = 40, World = ahead });
            Until(() => snapshots == 2, pump);
            Assert.Equal(41, ticks.CurrentTick);
            Assert.Equal(40, states[40]._tick);
            ahead.CopyFrom(states[10], 41);
            Send(new SnapshotMessage { Tick = 41, World = ahead });
            Send(new MatchResultMessage { WinnerId = 1 });
            Send(new MatchResultMessage { WinnerId = 2 });
            Until(() => snapshots == 3 && results.Count == 1, pump);
            Thread.Sleep(50);
            pump();
            Assert.Equal(1, Assert.Single(results).WinnerId);
            Assert.Equal(41, flushed._tick);
            Assert.Null(session.FlushFinalState());
        }
        finally
        {
            network.Disconnect();
            fakeServer.Stop();
        }
    }

    [Fact]
    public void GameServer_ChecksTheKeyAndFreeSlots()
    {
        using var server = new GameServer(new GameServerSettings { Port = 0, JoinTicket = "ticket" });
        server.Start();
        var clients = new[] { new NetworkManager(), new NetworkManager(), new NetworkManager() };
        var events = new List<string>();
        for (int i = 0; i < 3; ++i)
        {
            int index = i;
            clients[i].MessageReceived += message => events.Add($"{index}:{(message as HelloMessage)?.PlayerId}");
            clients[i].Disconnected += reason => events.Add($"{index}:{reason}");
        }
        clients[0].Connect("127.0.0.1", server.Port, "hellmets");
        clients[1].Connect("127.0.0.1", server.Port, "ticket");
        Until(() => events.Count == 2, () => { clients[0].Poll(); clients[1].Poll(); });
        clients[2].Connect("127.0.0.1", server.Port, "ticket");
        Until(() => events.Count == 3, () => clients[2].Poll());
        Assert.Equal(new[] { "0:ConnectionRejected", "1:1", "2:ConnectionRejected" }, events.OrderBy(e => e));
        clients[1].Disconnect();
    }
}
