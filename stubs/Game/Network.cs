// Stand-in for the game's networking, which no registry serves: ZNet with its peers and its
// connection steps (a new connection, then each side's peer info), one RPC channel a connection,
// the routed RPCs that go between players by name through the server, and the packages they
// carry, really serialized. Whatever goes to another player's game leaves through the channel's
// send delegate, which the host program hands in.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;

    public bool m_isServer = true;
    public bool m_dedicated;
    public string m_worldName = "";
    public string m_playerName = "";
    public Vector3 m_referencePosition;
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>Host names of the server's admins.</summary>
    public readonly List<string> m_adminList = new List<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        s_uid = DateTime.UtcNow.Ticks & 0x7fffffffffffL;
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
    }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public static long GetUID() { return s_uid; }
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_dedicated; }
    public string GetWorldName() { return m_worldName; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_rpc == rpc) return peer;
        return null;
    }

    /// <summary>The first step of a join, on both sides: a client then sends its peer info.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        peer.m_rpc.Register("Disconnect", rpc => Disconnect(GetPeer(rpc)));
        if (!m_isServer) SendPeerInfo(peer);
    }

    /// <summary>The step that completes a join: the other side's id, name and place. The server
    /// answers with its own, and from then on the peer is ready.</summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_server = !m_isServer;
        peer.m_ready = true;
        if (m_isServer) SendPeerInfo(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(s_uid);
        pkg.Write(m_playerName);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition);
        pkg.Write(m_characterID);
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        peer.m_ready = false;
        peer.m_rpc.Invoke("Disconnect");
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    private readonly string m_hostName;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>On a client, the peer that is the server.</summary>
    public bool m_server;
    internal bool m_ready;

    public ZNetPeer(ZRpc rpc, string hostName)
    {
        m_rpc = rpc;
        m_hostName = hostName ?? "";
    }

    public bool IsReady() { return m_ready; }
    public string GetHostName() { return m_hostName; }
}

/// <summary>One connection's RPC channel. What is invoked goes, as a copy, to the send
/// delegate: the other end. What the other end sends comes in through Receive.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly Action<string, ZPackage> m_send;

    public ZRpc(Action<string, ZPackage> send) { m_send = send; }

    public void Register(string name, Action<ZRpc, ZPackage> function) { m_functions[name] = function; }
    public void Register(string name, Action<ZRpc> function) { m_functions[name] = (rpc, pkg) => function(rpc); }

    public void Invoke(string method, ZPackage pkg = null)
    {
        m_send(method, new ZPackage(pkg != null ? pkg.GetArray() : new byte[0]));
    }

    public void Receive(string method, ZPackage pkg)
    {
        Action<ZRpc, ZPackage> function;
        if (m_functions.TryGetValue(method, out function)) function(this, new ZPackage(pkg.GetArray()));
    }
}

/// <summary>RPCs between players, by name. A call for this peer runs here; anything else goes
/// to the peer it is for (on the server) or to the server (on a client), which passes it on.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { m_server = server; }

    public void Register<T>(string name, Action<long, T> function) where T : ZPackage
    {
        m_functions[name] = (sender, pkg) => function(sender, (T)pkg);
    }

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters)
    {
        ZNetPeer server = m_server ? null : ServerPeer();
        InvokeRoutedRPC(server != null ? server.m_uid : ZNet.GetUID(), method, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        ZPackage payload = parameters.Length > 0 ? (ZPackage)parameters[0] : new ZPackage();
        Route(ZNet.GetUID(), targetPeerID, method, new ZPackage(payload.GetArray()));
    }

    /// <summary>A routed call that came in over a connection. The server takes the sender from the
    /// connection, not from the package.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        string method = pkg.ReadString();
        ZPackage payload = pkg.ReadPackage();
        if (m_server)
        {
            ZNetPeer from = ZNet.instance.GetPeer(rpc);
            if (from == null || !from.IsReady()) return;
            sender = from.m_uid;
        }
        Route(sender, target, method, payload);
    }

    private void Route(long sender, long target, string method, ZPackage payload)
    {
        if (target == ZNet.GetUID())
        {
            Action<long, ZPackage> function;
            if (m_functions.TryGetValue(method, out function)) function(sender, payload);
            return;
        }
        ZNetPeer peer = m_server ? ZNet.instance.GetPeer(target) : ServerPeer();
        if (peer == null || !peer.IsReady()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(payload);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    private static ZNetPeer ServerPeer()
    {
        if (ZNet.instance == null) return null;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_server) return peer;
        return null;
    }
}

/// <summary>Values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(int value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value ?? ""); }
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void Write(ZDOID value) { Write(value.UserID); m_writer.Write(value.ID); }

    public void Write(ZPackage value)
    {
        byte[] data = value.GetArray();
        Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public string ReadString() { return m_reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), m_reader.ReadUInt32()); }

    public ZPackage ReadPackage()
    {
        int length = ReadInt();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return new ZPackage(data);
    }
}
