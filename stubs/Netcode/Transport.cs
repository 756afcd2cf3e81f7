// Part of the Netcode stand-in: how named messages travel. LoopbackTransport serves a host with
// no remote clients (a message to itself is delivered on the next poll); TcpTransport relays them
// between a host and its clients in other processes over loopback TCP (127.0.0.1).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    /// <summary>
    /// Unlike Netcode's NetworkTransport, which carries raw bytes with a NetworkDelivery, this base
    /// carries a message name with each payload and has no delivery mode at all.
    /// </summary>
    public abstract class Transport
    {
        protected NetworkManager Manager;

        internal bool Start(NetworkManager manager) { Manager = manager; return Open(); }
        protected abstract bool Open();
        internal abstract void Send(ulong clientId, string name, byte[] payload);
        internal abstract void Poll();
        internal abstract void Disconnect(ulong clientId, string reason);
        internal abstract void Stop();

        protected void Deliver(ulong sender, string name, byte[] payload) { Manager.CustomMessagingManager.Deliver(sender, name, payload); }

        // A message a peer sends to itself waits for the next poll.
        protected readonly Queue<(string Name, byte[] Payload)> ToSelf = new Queue<(string, byte[])>();
        protected void DeliverToSelf() { while (ToSelf.Count > 0) { var m = ToSelf.Dequeue(); Deliver(Manager.LocalClientId, m.Name, m.Payload); } }
    }

    public sealed class LoopbackTransport : Transport
    {
        protected override bool Open() { return true; }
        internal override void Send(ulong clientId, string name, byte[] payload) { if (clientId == Manager.LocalClientId) ToSelf.Enqueue((name, payload)); }
        internal override void Poll() { DeliverToSelf(); }
        internal override void Disconnect(ulong clientId, string reason) { }
        internal override void Stop() { ToSelf.Clear(); }
    }

    /// <summary>
    /// The host listens on 127.0.0.1:port and gives each client that connects the next id from 1;
    /// a client connects to it. Each frame is a message name and its bytes. Two frames belong to
    /// the transport: "welcome" (the client's id and the host's server time) and "disconnect" (a
    /// reason). Reading threads post what arrives; Poll hands it on in the frame loop.
    /// </summary>
    public sealed class TcpTransport : Transport
    {
        private const string Welcome = "\0welcome", Goodbye = "\0disconnect";
        private readonly bool _host;
        private readonly int _port;
        private readonly Dictionary<ulong, BinaryWriter> _peers = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<Action> _arrived = new ConcurrentQueue<Action>();
        private TcpListener _listener;
        private ulong _nextClientId = 1;
        private volatile bool _stopped;

        private TcpTransport(bool host, int port) { _host = host; _port = port; }
        public static TcpTransport Host(int port) { return new TcpTransport(true, port); }
        public static TcpTransport Client(int port) { return new TcpTransport(false, port); }

        protected override bool Open()
        {
            try
            {
                if (!_host) { Connect(NetworkManager.ServerClientId, Dial()); return true; }
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
                return true;
            }
            catch (SocketException ex)
            {
                UnityEngine.Debug.Log("[Netcode] " + ex.Message);
                return false;
            }
        }

        /// <summary>A client waits up to ten seconds for the host to listen.</summary>
        private TcpClient Dial()
        {
            for (int tries = 0; ; tries++)
            {
                try { var tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, _port); return tcp; }
                catch (SocketException) when (tries < 50) { Thread.Sleep(200); }
            }
        }

        private void Accept()
        {
            try
            {
                while (!_stopped)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    ulong id;
                    lock (_peers) id = _nextClientId++;
                    Connect(id, tcp, () =>
                    {
                        var welcome = new MemoryStream();
                        using (var w = new BinaryWriter(welcome)) { w.Write(id); w.Write(Manager.ServerTime.Time); }
                        Send(id, Welcome, welcome.ToArray());
                        Manager.AddClient(id);
                    });
                }
            }
            catch (Exception) when (_stopped) { }
        }

        /// <summary>The first action (the host's welcome) is handed on before anything the peer sends.</summary>
        private void Connect(ulong peer, TcpClient tcp, Action first = null)
        {
            tcp.NoDelay = true;
            NetworkStream stream = tcp.GetStream();
            lock (_peers) _peers[peer] = new BinaryWriter(stream);
            if (first != null) _arrived.Enqueue(first);
            new Thread(() => Read(peer, new BinaryReader(stream))) { IsBackground = true }.Start();
        }

        private void Read(ulong peer, BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    _arrived.Enqueue(() => Arrive(peer, name, payload));
                }
            }
            catch (Exception) when (!_stopped)
            {
                _arrived.Enqueue(() => Lost(peer, "the connection was closed"));
            }
            catch (Exception) { }
        }

        private void Arrive(ulong peer, string name, byte[] payload)
        {
            if (name == Goodbye) { Lost(peer, new BinaryReader(new MemoryStream(payload)).ReadString()); return; }
            if (name != Welcome) { Deliver(peer, name, payload); return; }
            var r = new BinaryReader(new MemoryStream(payload));
            Manager.LocalClientId = r.ReadUInt64();
            Manager._serverClockOffset = r.ReadDouble() - UnityEngine.Time.unscaledTime;
            Manager.AddClient(Manager.LocalClientId);
        }

        private void Lost(ulong peer, string reason)
        {
            lock (_peers) if (!_peers.Remove(peer)) return;
            if (_host) Manager.RemoveClient(peer);
            else Manager.LostConnection(reason);
        }

        internal override void Send(ulong clientId, string name, byte[] payload)
        {
            if (_host && clientId == Manager.LocalClientId) { ToSelf.Enqueue((name, payload)); return; }
            BinaryWriter writer;
            lock (_peers) if (!_peers.TryGetValue(clientId, out writer)) return;
            try
            {
                lock (writer) { writer.Write(name); writer.Write(payload.Length); writer.Write(payload); writer.Flush(); }
            }
            catch (IOException) { }
        }

        internal override void Poll()
        {
            DeliverToSelf();
            while (!_stopped && _arrived.TryDequeue(out Action action)) action();
        }

        internal override void Disconnect(ulong clientId, string reason)
        {
            var bye = new MemoryStream();
            using (var w = new BinaryWriter(bye)) w.Write(reason ?? string.Empty);
            Send(clientId, Goodbye, bye.ToArray());
            BinaryWriter writer;
            lock (_peers) { if (!_peers.Remove(clientId, out writer)) return; }
            writer.BaseStream.Close();
        }

        internal override void Stop()
        {
            _stopped = true;
            _listener?.Stop();
            lock (_peers) { foreach (BinaryWriter writer in _peers.Values) writer.BaseStream.Close(); _peers.Clear(); }
            ToSelf.Clear();
        }
    }
}
