// Stand-in for Unity Netcode for GameObjects and Unity.Collections (not the real packages): one
// process plays one peer; what it sends is kept in an outbox, and a message from another peer is
// handed to the registered handler with Receive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public struct NetworkTime
    {
        public double Time;
    }

    public sealed class NetworkClient { }

    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// ServerTime here is just the simulated engine clock, unlike Netcode, where it is
        /// synchronised from the server's tick.
        /// </summary>
        public NetworkTime ServerTime => new() { Time = AudioSettings.dspTime };
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public CustomMessagingManager CustomMessagingManager { get; } = new();

        /// <summary>Starts this process as the host (client 0) with the other clients connected.</summary>
        public static NetworkManager StartHost(params ulong[] otherClients)
        {
            Singleton = new NetworkManager { IsListening = true, IsServer = true, LocalClientId = ServerClientId };
            foreach (var id in otherClients.Prepend(ServerClientId)) Singleton.ConnectedClients[id] = new NetworkClient();
            return Singleton;
        }

        /// <summary>Starts this process as a client with its own id.</summary>
        public static NetworkManager StartClient(ulong clientId)
        {
            Singleton = new NetworkManager { IsListening = true, LocalClientId = clientId };
            return Singleton;
        }

        /// <summary>
        /// Shutdown here only clears IsListening and Singleton, and IsServer and ConnectedClients
        /// keep their values, while Netcode's Shutdown disconnects and clears that connection
        /// state.
        /// </summary>
        public void Shutdown()
        {
            IsListening = false;
            if (Singleton == this) Singleton = null;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>What this peer sent: target null means every client.</summary>
        public readonly List<(string name, ulong? target, byte[] data)> Outbox = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) => Outbox.Add((messageName, clientId, messageStream.ToArray()));
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream) => Outbox.Add((messageName, null, messageStream.ToArray()));

        /// <summary>Hands a message from another peer to its handler; false when none is registered.</summary>
        public bool Receive(string messageName, ulong sender, byte[] data)
        {
            if (!handlers.TryGetValue(messageName, out var handler)) return false;
            handler(sender, new FastBufferReader(data, Allocator.Temp));
            return true;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> bytes = new();
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { capacity = Math.Max(size, maxSize); }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var span = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value));
            if (bytes.Count + span.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            bytes.AddRange(span.ToArray());
        }

        public byte[] ToArray() => bytes.ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, whereas Netcode's writer and reader free their native
        /// memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator) { data = (byte[])buffer.Clone(); }

        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }

        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawn here only takes the next id from a static counter, while Netcode's Spawn throws
        /// unless it is called on a listening server, and it also sends the object to clients.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = nextId++;
            IsSpawned = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }
}
