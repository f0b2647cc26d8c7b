// Stand-in for the game's shared core library (Hellmets.Core): networking, plain replacement over LiteNetLib.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using LiteNetLib;
using Newtonsoft.Json;

namespace Hellmets.Core.Networking;

public sealed class NetworkManager
{
    readonly EventBasedNetListener _listener = new();
    readonly NetManager _client;
    NetPeer _server;

    public event Action Connected;
    public event Action<string> Disconnected;
    public event Action<object> MessageReceived;

    public NetworkManager()
    {
        _client = new NetManager(_listener) { AutoRecycle = true };
        _listener.PeerConnectedEvent += peer => { if (peer == _server) Connected?.Invoke(); };
        _listener.PeerDisconnectedEvent += (peer, info) => { if (peer == _server) Drop(info.Reason.ToString()); };
        _listener.NetworkReceiveEvent += (peer, reader, channel, method) => { if (peer == _server) MessageReceived?.Invoke(NetworkMessages.Deserialize(reader.GetRemainingBytes())); };
    }

    public bool IsConnected => _server != null && _server.ConnectionState == ConnectionState.Connected;

    public void Connect(string ip, int port, string key)
    {
        Disconnect();
        if (!_client.IsRunning) _client.Start();
        _server = _client.Connect(ip, port, key);
    }

    public void Poll() => _client.PollEvents();
    public void SendToServer(object message) => _server?.Send(NetworkMessages.Serialize(message), DeliveryMethod.ReliableOrdered);
    public void Disconnect() { if (_server == null) return; _client.Stop(); Drop("Disconnected"); }
    void Drop(string reason) { _server = null; Disconnected?.Invoke(reason); }
}

public sealed class StartGameMessage { public int StartTick { get; set; } }

public sealed class HelloMessage
{
    public int PlayerId { get; set; }
    public string MapName { get; set; }
    public World World { get; set; }
    public List<PlayerData> Players { get; set; }
    public int TickRate { get; set; }
}

public sealed class IntentMessage { public Intent Intent { get; set; } }
public sealed class SnapshotMessage { public int Tick { get; set; } public World World { get; set; } }

public sealed class MatchResultMessage
{
    public byte WinnerId { get; set; }
    public EndGameReason Reason { get; set; }
    public PlayerScore[] Scores { get; set; }
}

// A message travels as its type name, a line break and its JSON.
public static class NetworkMessages
{
    static readonly Type[] MessageTypes = { typeof(StartGameMessage), typeof(HelloMessage), typeof(IntentMessage), typeof(SnapshotMessage), typeof(MatchResultMessage) };

    public static byte[] Serialize(object message) => Encoding.UTF8.GetBytes(message.GetType().Name + "\n" + JsonConvert.SerializeObject(message));

    public static object Deserialize(byte[] data)
    {
        string text = Encoding.UTF8.GetString(data), name = text[..Math.Max(text.IndexOf('\n'), 0)];
        Type type = Array.Find(MessageTypes, t => t.Name == name) ?? throw new InvalidDataException("Unknown network message type: " + name);
        return JsonConvert.DeserializeObject(text[(name.Length + 1)..], type);
    }
}
