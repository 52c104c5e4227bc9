// Stand-in for the game's world data: ZDOs (values by key hash, an owner), their ids, the ZDO manager and the shared key hashes.
using System;
using System.Collections.Generic;
using UnityEngine;

// The id of a ZDO: the session that made it and a running number.
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// One networked object's data: values kept per type and key hash, a string key is hashed with GetStableHashCode.
public partial class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;

    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, long owner, int prefab, Vector3 position)
    {
        m_uid = id;
        m_owner = owner;
        m_prefab = prefab;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public override string ToString() => "ZDO " + m_uid + " owner " + m_owner;
}

// All ZDOs of this process, and the session id that owns what this process makes.
public partial class ZDOMan
{
    public static ZDOMan instance;

    readonly long m_sessionID;
    uint m_nextUid;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // A new ZDO, owned by this session.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), m_sessionID, prefabHash, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Removes the ZDO from this process at once and sends nothing, whereas the game's DestroyZDO
    /// also passes the destruction to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

// The key hashes the game's objects share.
public static partial class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}
