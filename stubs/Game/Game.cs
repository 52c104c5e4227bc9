// Stand-in for the game's session object and world state: Game (profile, world start, pause, spawning the player) and ZoneSystem (global keys).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    static bool s_paused;

    PlayerProfile m_playerProfile;

    public void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(GameHost.PlayerName, GameHost.LocalPlayerID);
    }

    // The world starts: the session is there, the world's systems come up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (ZoneSystem.instance == null) gameObject.AddComponent<ZoneSystem>();
        Debug.Log("Game: world started (" + (ZNet.instance != null && ZNet.instance.IsServer() ? "server" : "client") + ")");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Makes the local player from the "Player" prefab.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        Player player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    // Pausing stops game time.
    public static void Pause()
    {
        s_paused = true;
        Time.timeScale = 0f;
    }

    public static void Unpause()
    {
        s_paused = false;
        Time.timeScale = 1f;
    }

    public static bool IsPaused() => s_paused;
}

// The world's global keys (bosses defeated and the like).
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}
