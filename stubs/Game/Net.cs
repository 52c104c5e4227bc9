// Stand-in for the game's networking: ZRpc loopback pairs, peers, routed RPCs and ZNet (server or client, its peers), all in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// One end of a connection. Invoke packs the arguments and queues them at the other end; the other end runs the
// handler registered under that name when messages are delivered (each frame through ZNet, or GameHost.DeliverMessages).
// A message for a name the other end has not registered is dropped, as on a real connection.
public partial class ZRpc
{
    static readonly List<ZRpc> s_open = new List<ZRpc>();

    ZRpc m_other;
    readonly Dictionary<int, (string name, RpcMethod method)> m_functions = new Dictionary<int, (string, RpcMethod)>();
    readonly Queue<ZPackage> m_inbox = new Queue<ZPackage>();

    internal static (ZRpc a, ZRpc b) CreatePair()
    {
        var a = new ZRpc();
        var b = new ZRpc();
        a.m_other = b;
        b.m_other = a;
        s_open.Add(a);
        s_open.Add(b);
        return (a, b);
    }

    public bool IsConnected() => m_other != null;

    public void Register(string name, Action<ZRpc> f) => Add(name, new RpcMethod(f));
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, new RpcMethod(f, typeof(T)));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U)));
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V)));
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V), typeof(W)));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    void Add(string name, RpcMethod method) => m_functions[name.GetStableHashCode()] = (name, method);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_other == null) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        pkg.Write(method);
        pkg.Write(RpcArgs.Pack(method, parameters));
        m_other.m_inbox.Enqueue(new ZPackage(pkg.GetArray()));
    }

    // Closes both ends; what is still queued is lost.
    internal void Close()
    {
        ZRpc other = m_other;
        m_other = null;
        m_inbox.Clear();
        s_open.Remove(this);
        if (other != null) other.Close();
    }

    // Runs the handlers for the messages queued so far; returns how many there were.
    internal int Deliver()
    {
        int count = m_inbox.Count;
        for (int i = 0; i < count && m_inbox.Count > 0; i++)
        {
            ZPackage pkg = m_inbox.Dequeue();
            int hash = pkg.ReadInt();
            string name = pkg.ReadString();
            ZPackage args = pkg.ReadPackage();
            if (!m_functions.TryGetValue(hash, out var entry)) continue;
            try { entry.method.Invoke(name, this, args); }
            catch (Exception e) { Debug.LogException(e); }
        }
        return count;
    }

    internal static int DeliverAll()
    {
        int total = 0;
        foreach (ZRpc rpc in s_open.ToList()) total += rpc.Deliver();
        return total;
    }
}

public partial interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

internal sealed class LoopbackSocket : ISocket
{
    readonly string host;
    readonly ZRpc rpc;
    internal LoopbackSocket(string host, ZRpc rpc) { this.host = host; this.rpc = rpc; }
    public string GetHostName() => host;
    public bool IsConnected() => rpc.IsConnected();
}

// The other side of a connection as this process sees it.
public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
    }

    public bool IsReady() => m_rpc != null && m_rpc.IsConnected();
}

// RPCs by name between sessions: to this process's handlers, to one peer, or to everybody. A call aimed at a ZDO
// runs on the object's ZNetView here, since every object lives in this one process.
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    readonly bool m_server;
    readonly Dictionary<int, (string name, RpcMethod method)> m_functions = new Dictionary<int, (string, RpcMethod)>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, new RpcMethod(f));
    public void Register<T>(string name, Action<long, T> f) => Add(name, new RpcMethod(f, typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V)));
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V), typeof(W)));
    void Add(string name, RpcMethod method) => m_functions[name.GetStableHashCode()] = (name, method);

    public long GetServerPeerID()
    {
        if (m_server) return ZDOMan.GetSessionID();
        ZNetPeer server = m_peers.FirstOrDefault(p => p.m_server);
        return server != null ? server.m_uid : 0L;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Route(ZDOMan.GetSessionID(), targetPeerID, targetZDO, methodName, RpcArgs.Pack(methodName, parameters), null);
    }

    void Route(long sender, long target, ZDOID targetZDO, string method, ZPackage args, ZNetPeer from)
    {
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance?.GetZDO(targetZDO)) : null;
            if (view != null) view.HandleRoutedRPC(sender, method, args);
            return;
        }
        long self = ZDOMan.GetSessionID();
        if (target == Everybody || target == self) Handle(sender, method, args);
        if (target == self) return;
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            if (peer == from) continue;
            bool aimed = target == Everybody || peer.m_uid == target;
            // A client passes calls for sessions it does not know on to the server.
            bool viaServer = !m_server && peer.m_server && !m_peers.Any(p => p.m_uid == target);
            if (aimed || viaServer) Send(peer, sender, target, method, args);
        }
    }

    void Handle(long sender, string method, ZPackage args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var entry)) return;
        entry.method.Invoke(method, sender, new ZPackage(args.GetArray()));
    }

    static void Send(ZNetPeer peer, long sender, long target, string method, ZPackage args)
    {
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(args);
        peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
        {
            long sender = pkg.ReadLong();
            long target = pkg.ReadLong();
            string method = pkg.ReadString();
            Route(sender, target, ZDOID.None, method, pkg.ReadPackage(), peer);
        });
    }

    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
}

// The session: server or client, and the peers connected to it. GameHost decides the mode before Awake.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    internal static bool s_startAsServer = true;
    internal static bool s_startDedicated;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    bool m_isServer;
    bool m_isDedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = s_startAsServer || s_startDedicated;
        m_isDedicated = s_startDedicated;
        if (ZDOMan.instance == null) new ZDOMan(GameHost.LocalSessionID);
        new ZRoutedRpc(m_isServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToList()) Disconnect(peer);
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public void Update() => ZRpc.DeliverAll();

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    // A peer has connected: it joins the peer list and the routed RPCs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.m_rpc?.Close();
    }
}
