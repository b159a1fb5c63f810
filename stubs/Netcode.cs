// Stand-in for Unity Netcode: a small real transport over loopback TCP, so two example hosts are two
// players in one session. Network threads only queue what arrives; it is handed over on the main
// thread during a frame (Pump), as Netcode does.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public class NetworkManager : Il2CppObjectBase
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkManager() => Singleton ??= this;

        public bool IsListening => CustomMessagingManager != null;
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Il2CppSystem.Collections.Generic.IReadOnlyList<ulong> ConnectedClientsIds { get; private set; }
        /// a new one for every session
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        readonly ConcurrentQueue<Action> _inbox = new();
        /// the open connections: the host's one per client, a client's one to the host
        readonly Dictionary<ulong, BinaryWriter> _links = [];
        readonly List<ulong> _ids = [];
        TcpListener _listener;

        /// <summary>
        /// Netcode's StartHost and StartClient take no port and return whether they started; here
        /// the port is an argument, the address is always loopback and nothing is returned.
        /// </summary>
        public void StartHost(int port)
        {
            var listener = _listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Begin(true, ServerClientId);
            var session = CustomMessagingManager;
            ulong next = ServerClientId;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        var id = ++next;
                        var writer = new BinaryWriter(client.GetStream());
                        writer.Write(id);
                        Post(session, () => { _links[id] = writer; Connected(id, true); });
                        Read(new BinaryReader(client.GetStream()), id, session, () => { _links.Remove(id); Connected(id, false); });
                    }
                }
                catch (Exception) { } // the listener was stopped
            }) { IsBackground = true }.Start();
        }

        public void StartClient(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var reader = new BinaryReader(client.GetStream());
            Begin(false, reader.ReadUInt64());
            _links[ServerClientId] = new BinaryWriter(client.GetStream());
            Read(reader, ServerClientId, CustomMessagingManager, Shutdown);
        }

        /// <summary>
        /// This Shutdown takes effect at once, so a new session can start right after it; Netcode's
        /// NetworkManager completes a shutdown later in the frame.
        /// </summary>
        public void Shutdown()
        {
            foreach (var writer in _links.Values)
                writer.Dispose();
            _links.Clear();
            _listener?.Stop();
            CustomMessagingManager = null;
            ConnectedClientsIds = null;
            IsServer = false;
        }

        /// hands what arrived to the main thread
        internal void Pump()
        {
            while (_inbox.TryDequeue(out var handOver))
                handOver();
        }

        void Begin(bool server, ulong id)
        {
            IsServer = server;
            LocalClientId = id;
            _ids.Clear();
            Connected(id, true);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// keeps the list of players; the host tells every client the whole list
        void Connected(ulong id, bool joined)
        {
            if (joined) _ids.Add(id);
            else _ids.Remove(id);
            ConnectedClientsIds = new(_ids);
            if (!IsServer)
                return;
            byte[] list = [.. _ids.SelectMany(BitConverter.GetBytes)];
            foreach (var link in _links.Keys)
                Send(link, "", list);
        }

        void Read(BinaryReader reader, ulong from, CustomMessagingManager session, Action closed) =>
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var name = reader.ReadString();
                        var bytes = reader.ReadBytes(reader.ReadInt32());
                        Post(session, () => Receive(from, name, bytes));
                    }
                }
                catch (Exception) { Post(session, closed); }
            }) { IsBackground = true }.Start();

        /// what arrives for a session that has ended is dropped
        void Post(CustomMessagingManager session, Action handOver) =>
            _inbox.Enqueue(() => { if (CustomMessagingManager == session) handOver(); });

        void Receive(ulong from, string name, byte[] bytes)
        {
            if (name.Length > 0)
                CustomMessagingManager.Receive(from, name, bytes);
            else
                ConnectedClientsIds = new(Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToUInt64(bytes, i * 8)));
        }

        internal List<ulong> Links => [.. _links.Keys];

        internal void Send(ulong to, string name, byte[] bytes)
        {
            if (!_links.TryGetValue(to, out var writer))
                return;
            try
            {
                writer.Write(name);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Flush();
            }
            catch (IOException) { } // the reading side notices the closed connection
        }
    }

    public class CustomMessagingManager(NetworkManager network) : Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = [];

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored: every message goes in order over the one TCP stream,
        /// whereas Netcode sends by the delivery chosen.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            network.Send(clientId, messageName, messageStream.ToArray());

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = messageStream.ToArray();
            network.Links.ForEach(id => network.Send(id, messageName, bytes));
        }

        internal void Receive(ulong sender, string name, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var handler))
                handler(sender, new FastBufferReader(bytes));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly List<byte> _bytes = [];
        readonly int _capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => _capacity = Math.Max(size, maxSize);

        public void WriteBytesSafe(Il2CppStructArray<byte> value, int size = -1, int offset = 0)
        {
            var count = size < 0 ? value.Length : size;
            if (_bytes.Count + count > _capacity)
                throw new OverflowException("the writer is full");
            _bytes.AddRange(value.Values.Skip(offset).Take(count));
        }

        /// <summary>
        /// Dispose frees nothing here, and the allocator argument is ignored; Netcode's writer
        /// releases its native buffer.
        /// </summary>
        public void Dispose() { }
        internal byte[] ToArray() => [.. _bytes];
    }

    public sealed class FastBufferReader(byte[] bytes)
    {
        public int Length => bytes.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref Il2CppStructArray<byte> value, int size, int offset = 0)
        {
            if (Position + size > Length)
                throw new OverflowException("reading past the end");
            Array.Copy(bytes, Position, value.Values, offset, size);
            Position += size;
        }
    }
}
