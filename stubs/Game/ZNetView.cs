// Stand-in for the game's networked-object component and scene: ZNetView (its ZDO, ownership, RPCs) and ZNetScene (prefabs by name, live instances by ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// An object's link to its ZDO. Awake takes the ZDO the scene is creating the object for, or makes a new one owned
// by this session. InvokeRPC runs the handler registered here, as the owner's copy of the object would: every
// object lives in this one process, so the owner's side is this side.
public partial class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    internal static ZDO s_initZDO;

    ZDO m_zdo;
    readonly Dictionary<int, (string name, RpcMethod method)> m_functions = new Dictionary<int, (string, RpcMethod)>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit) return;
        ZDO zdo = s_initZDO;
        s_initZDO = null;
        if (zdo == null)
        {
            if (ZDOMan.instance == null) return;
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
        }
        m_zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    public void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => Add(name, new RpcMethod(f));
    public void Register<T>(string name, Action<long, T> f) => Add(name, new RpcMethod(f, typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V)));
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V), typeof(W)));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    void Add(string name, RpcMethod method) => m_functions[name.GetStableHashCode()] = (name, method);

    // To the owner of the object.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : 0L, method, parameters);

    // Every session's copy of the object is this one, so any target lands here; the caller is this session.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            Debug.LogWarning("ZNetView " + name + ": RPC " + method + " on an object without a ZDO");
            return;
        }
        HandleRoutedRPC(ZDOMan.GetSessionID(), method, RpcArgs.Pack(method, parameters));
    }

    internal void HandleRoutedRPC(long sender, string method, ZPackage args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var entry)) return;
        entry.method.Invoke(method, sender, new ZPackage(args.GetArray()));
    }
}

// The prefabs by name hash and the live objects by ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // The vanilla prefabs are there from the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaPrefabs.All)
        {
            if (m_prefabs.Contains(prefab)) continue;
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // Also finds prefabs that were only added to m_prefabs.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        prefab = m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view)) return null;
        return view != null ? view : null;
    }

    // Makes the object a ZDO stands for, from the ZDO's prefab, place and values.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZNetView view)
    {
        foreach (ZDO zdo in m_instances.Where(p => ReferenceEquals(p.Value, view)).Select(p => p.Key).ToList()) m_instances.Remove(zdo);
    }
}
