using System;
using System.Net;
using System.Threading;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Simulation;
using Hellmets.Game;
using Hellmets.Networking;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Implementations.Local;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using Hellmets.UI.Screens;
using LiteNetLib;
using Servers;
using UnityEngine.UIElements;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Hellmets.Tests;

// The networked match against the game server stand-in, and the session's snapshot rules against a scripted server.
public class NetworkTests
{
    /// <summary>
    /// Each test starts from a fresh engine loop, so frames, input and scene state from an earlier
    /// test don't carry over.
    /// </summary>
    public NetworkTests() => EngineLoop.Reset();

    /// <summary>
    /// Position of the active hellmet of the first base, read through GetHellmetById into a local
    /// copy.
    /// </summary>
    private static Vector3 LocalHellmet(World world)
    {
        var hellmet = new HellmetState();
        world.GetHellmetById(world._bases[0]._hellmetIds[world._bases[0]._activeHellmetIndex], ref hellmet);
        return hellmet._position;
    }

    [Fact]
    public void DirectConnect_ThroughTheGameScene_PlaysTheServersMatch()
    {
        // Port 0 lets the OS pick a free port, which server.Port then reports. The match lasts 3 *
        // 64 = 192 ticks, and a single bot keeps it to a draw by time.
        using var server = new GameServer(new GameServerSettings { Port = 0, BotCount = 1, MatchDurationTicks = 3 * 64 });
        server.Start();
        var network = StartHost().Resolve<NetworkManager>();
        var snapshots = new List<SnapshotMessage>();
        network.MessageReceived += message => { if (message is SnapshotMessage snapshot) snapshots.Add(snapshot); };
        EngineLoop.RunFrame();
        Input.PressKey(KeyCode.Space);
        EngineLoop.RunFrame();
        VisualElement hud = Root(First<HUD>()), end = Root(First<EndScreen>());
        var address = hud.Q<TextField>("ip-port");

        address.value = "127.0.0.1:" + server.Port;
        ButtonOf(hud, "Verbinden").Click();
        Until(() => !Shown(address));
        Assert.True(Shown(ButtonOf(hud, "Start")) && MatchData.Instance.LocalBaseId == 1 && snapshots.Count == 0);

        // W is held before Start, so the hellmet moves from the first tick on and covers more than
        // 3 units by the end.
        Input.SetKey(KeyCode.W, true);
        ButtonOf(hud, "Start").Click();
        // The end screen's header stays empty until the match ends.
        Until(() => Texts(end, "panel-header")[0] != "");
        Assert.True(Vector3.Distance(LocalHellmet(snapshots[0].World), LocalHellmet(snapshots[^1].World)) > 3f);
        Assert.Equal(new[] { "Unentschieden", "Die Zeit ist abgelaufen." }, new[] { Texts(end, "panel-header")[0], Texts(end, "end-reason")[0] });
        network.Disconnect();
    }

    [Fact]
    public void StoredAllocation_StartsTheSessionAtOnce_WithItsTicket()
    {
        using var server = new GameServer(new GameServerSettings { Port = 0, JoinTicket = "ticket" });
        server.Start();
        Reflex.Core.Container container = StartHost(false);
        container.Resolve<IConnectionInfoProvider>().SetGameServerInfo(new GameServerInfo { Ip = "127.0.0.1", Port = server.Port, JoinTicket = "ticket" });
        // With a stored allocation, loading the game scene connects by itself, with no address
        // typed and no button clicked.
        Hellmets.Host.HostScenes.LoadGame();
        Until(() => MatchData.Instance.LocalBaseId == 1);
        Assert.True(container.Resolve<NetworkManager>().IsConnected);
        container.Resolve<NetworkManager>().Disconnect();
    }

    [Fact]
    public void Snapshot_RollsBackAndStepsAgainWithTheStoredInputs()
    {
        // The session writes the roster into MatchData.Instance, so one must exist before the
        // HelloMessage arrives.
        new GameObject("MatchData").AddComponent<MatchData>();
        var listener = new EventBasedNetListener();
        var fakeServer = new NetManager(listener) { AutoRecycle = true, IPv6Enabled = false };
        NetPeer peer = null;
        // The fake server accepts only the "hellmets" connection key, so the client must send the
        // same key.
        listener.ConnectionRequestEvent += request => request.AcceptIfKey("hellmets");
        listener.PeerConnectedEvent += connected => peer = connected;
        fakeServer.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        void Send(object message) => peer.Send(NetworkMessages.Serialize(message), DeliveryMethod.ReliableOrdered);

        // The client side as GameSessionController runs it.
        var (network, ticks, states, inputs, info) = (new NetworkManager(), new TickDriver(64), new World[1024], new Intent[1024], new ConnectionInfoProvider());
        info.SetGameServerInfo(new GameServerInfo { Ip = "127.0.0.1", Port = fakeServer.LocalPort });
        var session = new NetworkedGameSession(network, info, ticks, states, inputs, null);
        var results = new List<MatchResult>();
        World flushed = null;
        int snapshots = 0;
        Vector2 move = default;
        // Every slot starts as a clone of the initial world, and every input slot is marked empty
        // with _tick = -1.
        session.WorldInitialized += (world, playerId) => { for (int i = 0; i < 1024; ++i) { states[i] = world.Clone(); inputs[i] = new Intent { _tick = -1 }; } };
        session.Started += () => ticks.SetRunning(true);
        session.GameOver += result => { results.Add(result); flushed = session.FlushFinalState(); };
        ticks.OnTick += (tick, deltaTime) =>
        {
            session.PreTick(tick);
            // (tick + 1023) % 1024 is the previous slot; for tick 0 that is slot 1023. The step
            // then runs on a copy stamped with the current tick.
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
            var players = new List<PlayerData> { new PlayerData { Id = 1, Name = "A", Team = 1 }, new PlayerData { Id = 2, Name = "B", Team = 2 } };
            Send(new HelloMessage { PlayerId = 1, MapName = "Prototype", World = WorldFactory.Build("Prototype", 2, 2, default, 19200, null, true, new bool[2]), Players = players, TickRate = 64 });
            Send(new StartGameMessage { StartTick = 0 });
            Until(() => ticks.IsRunning, pump);
            Assert.Equal("B", MatchData.Instance.PlayerData[1].Name);

            move = new Vector2(0.6f, 0.8f);
            // Ten updates of 1/64 s run ticks 0 to 9, so states[9] holds the prediction before any
            // correction.
            for (int i = 0; i < 10; ++i) ticks.Update(1f / 64f);
            Vector3 predicted = LocalHellmet(states[9]);

            // The server saw the hellmet a step further at tick 3; slot 6 holds no input for tick 6.
            World authoritative = states[3].Clone();
            int index = authoritative._hellmets.FindIndex(h => h._playerId == 1);
            HellmetState hellmet = authoritative._hellmets[index];
            hellmet._position += new Vector3(1f, 0f, 1f);
            authoritative._hellmets[index] = hellmet;
            // Marking slot 6 empty means the replay must use a zero-move intent there, as the
            // expected run does at t == 6.
            inputs[6]._tick = -1;
            World expected = authoritative.Clone();
            var simulation = new Hellmets.Core.ECS.Simulation(null, false, 64);
            for (int t = 4; t <= 9; ++t)
            {
                // Stamps the tick on the world itself, the same way the tick handler copies a slot
                // forward.
                expected.CopyFrom(expected, t);
                SimulationStep.Run(simulation, new NetworkIdProvider(), 1, expected, t == 6 ? new Intent { _tick = t, _playerId = 1 } : inputs[t], null);
            }

            authoritative._visualHeightMap = null;
            Send(new SnapshotMessage { Tick = 3, World = authoritative });
            Until(() => snapshots == 1, pump);
            // The snapshot is applied in PreTick of the next tick. It rewrites slot 3 and replays
            // ticks 4 to 9 with the stored inputs.
            ticks.Update(1f / 64f);
            Assert.Equal((hellmet._position, LocalHellmet(expected)), (LocalHellmet(states[3]), LocalHellmet(states[9])));
            Assert.True(states[2]._visualHeightMap == states[3]._visualHeightMap && predicted != LocalHellmet(states[9]));

            // A snapshot ahead of the client moves it forward and is flushed at the end; one result counts.
            World ahead = states[10].Clone();
            ahead.CopyFrom(states[10], 40);
            Send(new SnapshotMessage { Tick = 40, World = ahead });
            // Two results are sent, and only the first may reach GameOver.
            Send(new MatchResultMessage { WinnerId = 1 });
            Send(new MatchResultMessage { WinnerId = 2 });
            Until(() => results.Count == 1, pump);
            // The wait and the extra poll give the second result time to arrive, so its absence
            // proves it was dropped.
            Thread.Sleep(50);
            pump();
            Assert.Equal((44, 40, 1, 40), (ticks.CurrentTick, states[40]._tick, Assert.Single(results).WinnerId, flushed._tick));
            // The final state can be flushed only once; a second call returns null.
            Assert.Null(session.FlushFinalState());
        }
        finally
        {
            network.Disconnect();
            fakeServer.Stop();
        }
    }
}
