// Stand-in for Unity Netcode for GameObjects and Unity.Collections (they can't be had here): a
// NetworkManager with host/client state and client ids, named messages through
// CustomMessagingManager, and FastBufferWriter/FastBufferReader holding the bytes of the values
// written. Messages travel through a Transport (see Transport.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public double Time;
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _bytes;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _bytes = new MemoryStream(size);
            _maxSize = Math.Max(size, maxSize);
        }

        public int Length { get { return (int)_bytes.Length; } }
        internal byte[] ToArray() { return _bytes.ToArray(); }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray());
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= string.Empty;
            WriteValueSafe((uint)s.Length);
            Write(oneByteChars ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s));
        }

        private void Write(byte[] data)
        {
            if (_bytes.Length + data.Length > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            _bytes.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Empty here, so the writer stays usable after Dispose. Netcode's Dispose frees the
        /// writer's native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) { _data = data; }

        public int Length { get { return _data.Length; } }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            value = MemoryMarshal.Read<T>(Take(size));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            s = oneByteChars ? Encoding.Latin1.GetString(Take((int)length)) : Encoding.Unicode.GetString(Take((int)length * 2));
        }

        private ReadOnlySpan<byte> Take(int size)
        {
            if (_position + size > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(_data, _position, size);
            _position += size;
            return span;
        }

        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { _handlers.Remove(name); }

        /// <summary>
        /// networkDelivery is ignored, and every message goes through the transport the same way,
        /// where Netcode picks the channel by it.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening");
            _manager.Transport.Send(clientId, messageName, messageStream.ToArray());
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in _manager.ConnectedClientsIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly List<ulong> _clients = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; internal set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return _clients; } }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkTime ServerTime { get { return new NetworkTime { Time = UnityEngine.Time.unscaledTime + _serverClockOffset }; } }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        internal Transport Transport;
        internal double _serverClockOffset;

        private void Awake() { Singleton = this; }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        private void Update() { Transport?.Poll(); }

        /// <summary>Starts as host (server and local client 0) on the given transport.</summary>
        public bool StartHost(Transport transport = null)
        {
            // Netcode's StartHost takes no transport and uses the configured one. It also refuses,
            // returning false, when an instance is already listening. This stub has no such check
            // and simply replaces the running state.
            Begin(transport ?? new LoopbackTransport(), true);
            LocalClientId = ServerClientId;
            _clients.Add(ServerClientId);
            return Opened();
        }

        /// <summary>Starts as a client; the id comes from the host once connected.</summary>
        public bool StartClient(Transport transport)
        {
            Begin(transport, false);
            return Opened();
        }

        private bool Opened()
        {
            if (Transport.Start(this)) return true;
            Shutdown();
            return false;
        }

        private void Begin(Transport transport, bool host)
        {
            Transport = transport;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = IsHost = host;
            IsClient = true;
            IsListening = true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            IsListening = false;
            Transport?.Stop();
            _clients.Clear();
            IsServer = IsHost = IsClient = false;
        }

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new NotServerException("Only the server can disconnect clients");
            Transport.Disconnect(clientId, reason);
            RemoveClient(clientId);
        }

        internal void AddClient(ulong clientId)
        {
            if (!_clients.Contains(clientId)) _clients.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        internal void RemoveClient(ulong clientId)
        {
            if (_clients.Remove(clientId) || !IsServer) OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Called on a client when the host ends the connection.</summary>
        internal void LostConnection(string reason)
        {
            Debug.Log("[Netcode] Disconnected: " + reason);
            ulong id = LocalClientId;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(id);
        }
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }
}

namespace Unity.Netcode
{
    /// <summary>
    /// Empty here. None of Netcode's NetworkBehaviour members, such as IsServer, IsOwner or
    /// NetworkObject, exist, so subclasses act as plain MonoBehaviours.
    /// </summary>
    public class NetworkBehaviour : UnityEngine.MonoBehaviour { }
}
