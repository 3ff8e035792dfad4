// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections, which no registry here
// serves. A session runs over TCP on 127.0.0.1 only, between game stand-in processes on this machine or between
// NetworkManager instances in one process. The sockets are polled in Update, so every named message reaches its
// handler on the main thread, within a frame. All state belongs to the NetworkManager instance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp exists in this stub, while Unity.Collections also has other allocators, such as
    /// TempJob and Persistent.
    /// </summary>
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public class NetworkClient
    {
    }

    /// The host is client id 0; each client that joins gets the next id. A client reaches only the host.
    public class NetworkManager : MonoBehaviour
    {
        /// The name of the frame that tells a new client its id.
        private const string Welcome = "";

        private readonly Dictionary<ulong, Link> _links = new();
        private readonly List<(ulong From, string Name, byte[] Payload)> _toSelf = new();
        private TcpListener _listener;
        private ulong _nextClientId;

        public NetworkManager() => Singleton ??= this;

        /// The first NetworkManager made in this process: the game's own.
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// On the host: everyone connected, the host among them.
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        /// New for every session; null outside one.
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>
        /// Here StartHost takes the port and opens the listener at once. Netcode's StartHost has no
        /// parameter and takes its address from the transport. A busy port throws from
        /// TcpListener.Start here, and true is returned without any check.
        /// </summary>
        public bool StartHost(ushort port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = IsServer = true;
            LocalClientId = 0;
            _nextClientId = 1;
            Connected(0);
            return true;
        }

        /// The session starts once the host has told this client its id, within the first frames.
        public bool StartClient(ushort port)
        {
            // Netcode's StartClient takes no port and connects through its transport after it
            // returns. Here the TCP connect is tried at once, and false comes only when nothing
            // listens on the port.
            var tcp = new TcpClient { NoDelay = true };
            try { tcp.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { tcp.Dispose(); return false; }
            _links[0] = new Link(tcp);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            foreach (var link in _links.Values) { link.Tcp.Dispose(); }
            _links.Clear();
            _listener?.Stop();
            _listener = null;
            _toSelf.Clear();
            var wasListening = IsListening;
            IsListening = IsServer = false;
            ConnectedClients.Clear();
            CustomMessagingManager = null;
            if (wasListening) { OnClientDisconnectCallback?.Invoke(LocalClientId); }
        }

        private void Update()
        {
            while (_listener != null && _listener.Pending())
            {
                var id = _nextClientId++;
                _links[id] = new Link(_listener.AcceptTcpClient());
                _links[id].Tcp.NoDelay = true;
                Send(id, Welcome, BitConverter.GetBytes(id));
                Connected(id);
            }
            foreach (var (id, link) in _links.ToList())
            {
                if (!link.Receive(out var frames))
                {
                    if (!IsServer) { Shutdown(); return; }
                    link.Tcp.Dispose();
                    _links.Remove(id);
                    ConnectedClients.Remove(id);
                    OnClientDisconnectCallback?.Invoke(id);
                    continue;
                }
                foreach (var (name, payload) in frames) { Deliver(id, name, payload); }
            }
            var toSelf = _toSelf.ToList();
            _toSelf.Clear();
            foreach (var (from, name, payload) in toSelf) { CustomMessagingManager?.Deliver(from, name, payload); }
        }

        private void Deliver(ulong from, string name, byte[] payload)
        {
            if (name == Welcome && !IsServer)
            {
                LocalClientId = BitConverter.ToUInt64(payload);
                IsListening = true;
                Connected(LocalClientId);
                return;
            }
            CustomMessagingManager?.Deliver(from, name, payload);
        }

        private void Connected(ulong id)
        {
            if (IsServer) { ConnectedClients[id] = new NetworkClient(); }
            OnClientConnectedCallback?.Invoke(id);
        }

        internal void Send(ulong to, string name, byte[] payload)
        {
            if (IsServer && to == LocalClientId)
            {
                _toSelf.Add((LocalClientId, name, payload));
            }
            else if (_links.TryGetValue(IsServer ? to : 0, out var link))
            {
                link.Send(name, payload);
            }
        }

        /// One connection: frames of a length, then the message's name and payload.
        private sealed class Link
        {
            private readonly List<byte> _inbox = new();

            public Link(TcpClient tcp) => Tcp = tcp;

            public TcpClient Tcp { get; }

            public void Send(string name, byte[] payload)
            {
                var body = new MemoryStream();
                using (var w = new BinaryWriter(body, Encoding.UTF8, true))
                {
                    w.Write(name);
                    w.Write(payload);
                }
                var frame = BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray();
                // A lost connection shows in the next Receive.
                try { Tcp.Client.Send(frame); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }

            /// The whole frames that have arrived. False once the connection is lost.
            public bool Receive(out List<(string Name, byte[] Payload)> frames)
            {
                frames = new();
                try
                {
                    var socket = Tcp.Client;
                    while (socket.Poll(0, SelectMode.SelectRead))
                    {
                        var buffer = new byte[Math.Max(socket.Available, 1)];
                        var read = socket.Receive(buffer);
                        if (read == 0) { return false; }
                        _inbox.AddRange(buffer.Take(read));
                    }
                }
                catch (SocketException) { return false; }
                catch (ObjectDisposedException) { return false; }
                while (_inbox.Count >= 4)
                {
                    var length = BitConverter.ToInt32(_inbox.Take(4).ToArray());
                    if (_inbox.Count < 4 + length) { break; }
                    using var r = new BinaryReader(new MemoryStream(_inbox.Skip(4).Take(length).ToArray()));
                    var name = r.ReadString();
                    frames.Add((name, r.ReadBytes(length)));
                    _inbox.RemoveRange(0, 4 + length);
                }
                return true;
            }
        }
    }

    public class CustomMessagingManager : Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) =>
            _manager.Send(clientId, messageName, messageStream.ToArray());

        /// From the host: to everyone connected, the host among them.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream)
        {
            foreach (var id in _manager.ConnectedClients.Keys.ToList())
            {
                _manager.Send(id, messageName, messageStream.ToArray());
            }
        }

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var handler)) { handler(sender, new FastBufferReader(payload)); }
        }
    }

    /// A string is written as its length, then two bytes a char.
    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _length;

        /// <summary>
        /// The allocator argument is ignored and the buffer is a managed array, where Netcode's
        /// writer allocates native memory with that allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => _buffer = new byte[size];

        public void WriteValueSafe(string s)
        {
            if (_length + 4 + 2 * s.Length > _buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            BitConverter.GetBytes(s.Length).CopyTo(_buffer, _length);
            Encoding.Unicode.GetBytes(s).CopyTo(_buffer, _length + 4);
            _length += 4 + 2 * s.Length;
        }

        internal byte[] ToArray() => _buffer[.._length];

        /// <summary>
        /// Empty here, since a managed buffer has nothing to free, unlike Netcode's writer, which
        /// releases its native buffer on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] _buffer;
        private int _position;

        internal FastBufferReader(byte[] buffer) => _buffer = buffer;

        public void ReadValueSafe(out string s)
        {
            var length = _position + 4 <= _buffer.Length ? BitConverter.ToInt32(_buffer, _position) : -1;
            if (length < 0 || _position + 4 + 2 * length > _buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            s = Encoding.Unicode.GetString(_buffer, _position + 4, 2 * length);
            _position += 4 + 2 * length;
        }
    }
}
