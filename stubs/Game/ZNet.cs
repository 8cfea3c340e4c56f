// Stand-in for Valheim's network: ZNet, its peers, the routed RPCs and their packages.
// Runs of stubs/Host talk over TCP on 127.0.0.1; only routed calls cross, no ZDOs.
// On the wire: each side first sends its uid, then each call is a length and its bytes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host before ZNet wakes, as the game's menu does.
    public static bool m_isServer;
    public static int m_port;

    public readonly long m_uid = Random.Shared.NextInt64(1, long.MaxValue);
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<(ZNetPeer from, byte[] data)> m_inbox = new ConcurrentQueue<(ZNetPeer, byte[])>();
    private TcpListener m_listener;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        if (m_isServer)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            Console.WriteLine($"ZNet: listening on 127.0.0.1:{((IPEndPoint)m_listener.LocalEndpoint).Port}");
            new Thread(() =>
            {
                try { while (true) Connect(m_listener.AcceptTcpClient()); }
                catch (Exception) { } // the listener stopped
            }) { IsBackground = true }.Start();
        }
        else
        {
            Connect(new TcpClient("127.0.0.1", m_port));
        }
    }

    private void Connect(TcpClient client)
    {
        var stream = client.GetStream();
        var writer = new BinaryWriter(stream);
        var reader = new BinaryReader(stream);
        writer.Write(m_uid);
        var peer = new ZNetPeer { m_uid = reader.ReadInt64(), m_client = client, m_writer = writer };
        lock (m_peers)
            m_peers.Add(peer);
        Console.WriteLine($"ZNet: connected to peer {peer.m_uid}");
        new Thread(() =>
        {
            try { while (true) m_inbox.Enqueue((peer, reader.ReadBytes(reader.ReadInt32()))); }
            catch (Exception) { } // the peer left
            lock (m_peers)
                m_peers.Remove(peer);
        }) { IsBackground = true }.Start();
    }

    // Calls that arrived run here, on the main thread.
    private void Update()
    {
        while (m_inbox.TryDequeue(out var call))
            ZRoutedRpc.instance.Receive(call.from, call.data);
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        lock (m_peers)
            m_peers.ForEach(peer => peer.m_client.Close());
    }

    public bool IsServer() => m_isServer;

    public ZNetPeer GetServerPeer()
    {
        lock (m_peers)
            return m_isServer ? null : m_peers.FirstOrDefault();
    }
}

public class ZNetPeer
{
    public long m_uid;
    internal TcpClient m_client;
    internal BinaryWriter m_writer;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>
    /// T can only be ZPackage here; the game's Register&lt;T&gt; also accepts handlers of other
    /// serializable types such as int or string.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    // Target 0 is every peer and this one; a client's calls go by the server.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.instance.m_uid;
        // Only the first parameter, which must be a ZPackage, travels; the game's InvokeRoutedRPC
        // serializes every parameter.
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        if (targetPeerID == 0 || targetPeerID == self)
            Handle(self, methodName, data);
        if (targetPeerID != self)
            Send(self, targetPeerID, methodName, data, null);
    }

    internal void Receive(ZNetPeer from, byte[] call)
    {
        var reader = new BinaryReader(new MemoryStream(call));
        long sender = reader.ReadInt64();
        long target = reader.ReadInt64();
        string name = reader.ReadString();
        byte[] data = reader.ReadBytes(reader.ReadInt32());
        if (ZNet.m_isServer && target != ZNet.instance.m_uid)
            Send(sender, target, name, data, from);
        if (!ZNet.m_isServer || target == 0 || target == ZNet.instance.m_uid)
            Handle(sender, name, data);
    }

    private void Handle(long sender, string name, byte[] data)
    {
        if (m_functions.TryGetValue(name, out var f))
            f(sender, new ZPackage(data));
    }

    private static void Send(long sender, long target, string name, byte[] data, ZNetPeer from)
    {
        var call = new MemoryStream();
        var writer = new BinaryWriter(call);
        writer.Write(sender);
        writer.Write(target);
        writer.Write(name);
        writer.Write(data.Length);
        writer.Write(data);
        var net = ZNet.instance;
        lock (net.m_peers)
        {
            foreach (var peer in net.m_peers)
            {
                if (peer == from || (ZNet.m_isServer && target != 0 && target != peer.m_uid))
                    continue;
                peer.m_writer.Write((int)call.Length);
                peer.m_writer.Write(call.ToArray());
            }
        }
    }
}

/// <summary>
/// Handles only int, string, Vector3 and ZDOID, while the game's ZPackage also writes and reads
/// bool, long, float and more.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
