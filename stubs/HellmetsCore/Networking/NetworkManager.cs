// Stand-in for the game's shared core library (Hellmets.Core): networking, plain replacement over LiteNetLib.
using System;
using LiteNetLib;

namespace Hellmets.Core.Networking
{
    public sealed class NetworkManager
    {
        private readonly EventBasedNetListener _listener = new();
        private readonly NetManager _client;
        private NetPeer _server;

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

        public void Disconnect()
        {
            if (_server == null) return;
            _client.Stop();
            Drop("Disconnected");
        }

        private void Drop(string reason)
        {
            _server = null;
            Disconnected?.Invoke(reason);
        }
    }
}
