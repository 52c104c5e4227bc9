// Stand-in for the game's parts the courier reaches: carts and chairs, random events, weathers, music, the camera shake, the valkyrie and the seagull, fragments, boss-fight and raid-hen members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

// A cart: its container, seat, rope points and load looks; in use while its container is open.
public partial class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public ZNetView m_nview;
    public Container m_container;
    public Chair m_chair;
    public Transform m_attachPoint;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public LoadData[] m_loadVis = new LoadData[0];
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;

    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponentInChildren<Container>();
        m_instances.Add(this);
    }

    public void OnDestroy() => m_instances.Remove(this);

    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
}

// A seat: in use while a player is attached to its point.
public partial class Chair : MonoBehaviour
{
    public Transform m_attachPoint;

    public bool IsInUse() => Player.GetAllPlayers().Any(p => p.IsAttached() && p.m_attachPoint == m_attachPoint);
}

// A random event (raid): where it runs, what it spawns, its messages, music and weather.
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_devDisabled;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public float m_spawnerDelay;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    public float m_time;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

// The world's events: one runs at a time, at a place, until its time is up; near it, its music plays.
public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public static List<PlayerEventData> s_playerEventDatas = new List<PlayerEventData>();

    public List<RandomEvent> m_events = new List<RandomEvent>
    {
        new RandomEvent { m_name = "army_eikthyr", m_startMessage = "$enemy_eikthyrarmy", m_forceMusic = "CombatEventL1", m_forceEnvironment = "Eikthyr" },
        new RandomEvent { m_name = "foresttrolls", m_biome = Heightmap.Biome.BlackForest, m_startMessage = "$enemy_foresttrolls", m_requiredGlobalKeys = { "defeated_gdking" } },
    };
    RandomEvent m_randomEvent;

    public struct PlayerEventData
    {
        public Vector3 position;
        public HashSet<string> possibleEvents;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The running event's time goes on; at its end it is over.
    public void Update()
    {
        if (m_randomEvent == null) return;
        // Time runs on here whether or not any player is near the event, and
        // m_pauseIfNoPlayerInArea is never read. The game's event system holds an event's timer
        // while that flag is set and no player is in the event's area.
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration) m_randomEvent = null;
    }

    public RandomEvent GetEvent(string name) => m_events.FirstOrDefault(e => e.m_name == name);
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    // The running event, if the local player is within its range.
    public RandomEvent GetActiveEvent()
    {
        Player me = Player.m_localPlayer;
        return m_randomEvent != null && me != null && Utils.DistanceXZ(me.transform.position, m_randomEvent.m_pos) < m_randomEvent.m_eventRange ? m_randomEvent : null;
    }

    // Starts a copy of the event at the place (null ends the running one).
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetMusicOverride()
    {
        RandomEvent active = GetActiveEvent();
        return active != null && active.m_forceMusic.Length > 0 ? active.m_forceMusic : null;
    }

    // Every player's place and the events its world keys allow.
    public static void RefreshPlayerEventData()
    {
        s_playerEventDatas.Clear();
        if (instance == null) return;
        foreach (Player player in Player.GetAllPlayers())
            s_playerEventDatas.Add(new PlayerEventData
            {
                position = player.transform.position,
                possibleEvents = new HashSet<string>(instance.m_events.Where(e => instance.HaveGlobalKeys(e, s_playerEventDatas)).Select(e => e.m_name)),
            });
    }

    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players) =>
        ev.m_requiredGlobalKeys.All(key => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));

    public bool InValidBiome(RandomEvent ev, Vector3 point) => (ev.m_biome & Heightmap.FindBiome(point)) != 0;
}

// A weather: name, light, fog and particles.
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_alwaysDark;
    public Color m_ambColorDay, m_ambColorNight;
    public Color m_fogColorDay, m_fogColorMorning, m_fogColorEvening, m_fogColorNight;
    public Color m_fogColorSunDay, m_fogColorSunMorning, m_fogColorSunEvening, m_fogColorSunNight;
    public float m_fogDensityDay, m_fogDensityMorning, m_fogDensityEvening, m_fogDensityNight;
    public Color m_sunColorDay, m_sunColorMorning, m_sunColorEvening, m_sunColorNight;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public GameObject[] m_psystems;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

// The weathers by name; a running event may force its own.
public partial class EnvMan
{
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_default = true },
        new EnvSetup { m_name = "ThunderStorm", m_psystems = new GameObject[0] },
        new EnvSetup { m_name = "Eikthyr" },
        new EnvSetup { m_name = "GDKing" },
    };
    public float m_transitionDuration = 2f;
    public GameObject[] m_currentPSystems;
    public GameObject m_currentEnvObject;

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        return ev != null && ev.m_forceEnvironment.Length > 0 ? ev.m_forceEnvironment : null;
    }
}

// The music pieces by name hash, and the player's music volume.
public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;

    public List<NamedMusic> m_music = new List<NamedMusic>();
    public Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();

    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// The camera: its field of view and how hard it shakes.
public partial class GameCamera
{
    public float m_fov = 65f;
    public float m_shakeIntensity;

    // Stronger the nearer the camera is to the point; nothing beyond the range.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }
}

public partial class Container
{
    public enum PrivacySetting { Private, Group, Public }

    public bool m_checkGuardStone;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    // A public container is open to all, a private one to its builder.
    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || GetComponentInParent<Piece>()?.GetCreator() == playerID;
}

public partial class Inventory
{
    // Any quality: the code asks for all (-1).
    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased = true) => RemoveItem(name, amount);

    public float SlotsUsedPercentage() => (float)m_inventory.Count / (GetWidth() * GetHeight()) * 100f;
}

// The ground as a height test for a point: false without ground there.
public partial class ZoneSystem
{
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        height = hm != null ? hm.GetHeight() : 0f;
        return hm != null;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) =>
        FindFloor(p + Vector3.up * heightMargin, out height) || GetGroundHeight(p, out height);
}

// The valkyrie that brings a new player, with the point where it holds its load.
public partial class Valkyrie : MonoBehaviour
{
    public Transform m_attachPoint;
}

// A bird flying about, with its landed and flying looks.
public partial class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_landedModel;
    public GameObject m_flyingModel;
}

public partial class Destructible : MonoBehaviour
{
    // The pieces fall loose: the root shows and leaves its parent, and is gone after a while.
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        rootObject.SetActive(true);
        rootObject.transform.SetParent(null, true);
        Destroy(rootObject, 5f);
    }
}

public partial class SpawnAbility : MonoBehaviour { }
public partial class CinderSpawner : MonoBehaviour { }
public partial class Fire : MonoBehaviour { }
public partial class InstantiatePrefab : MonoBehaviour { }
public partial class AnimationEffect : MonoBehaviour { }

public partial class Character
{
    public bool m_dontHideBossHud;

    public bool InInterior() => transform.position.y > 3000f;
    public float GetMaxHealthBase() => m_health;

    // The maximum health for the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase() * GetLevel());
}

public partial class Player
{
    public SoftReference<GameObject> m_valkyrie = new SoftReference<GameObject>("Valkyrie");
    public bool m_intro;

    public bool InIntro() => m_intro;
}

public partial class Humanoid
{
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public float m_lastCombatTimer;

    [Serializable]
    public class ItemSet { }

    public float GetSkillLevel(Skills.SkillType skill) => this is Player player ? player.GetSkills().GetSkillLevel(skill) : 0f;
}

public partial class MonsterAI
{
    public float m_hearRange = 9999f;
    public bool m_attackPlayerObjects = true;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public float m_interceptTimeMin;
    public float m_interceptTimeMax;
    public float m_maxChaseDistance;

    public void SetDespawnInDay(bool despawn)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, despawn);
    }

    public void SetHuntPlayer(bool hunt)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_huntPlayer, hunt);
    }

    public void Alert() => SetAlerted(true);
}

public partial class SpawnSystem
{
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtDay = true, m_spawnAtNight = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_maxTilt = 35f;
        public bool m_inForest = true, m_outsideForest = true;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
    }
}

public partial class Heightmap
{
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public partial class HitData
{
    public short m_toolTier;
    public float m_skillLevel;
    public short m_itemLevel;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public int m_toolTier;
            public float m_attackStatusEffectChance = 1f;
        }

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }
}

public partial class Attack
{
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_staggerMultiplier = 1f;
}

public partial class Game
{
    public static float m_eventRate = 1f;
}

public partial class ZNet
{
    // The characters of every player in the session.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        if (Player.m_localPlayer != null && Player.m_localPlayer.m_nview.IsValid()) list.Add(Player.m_localPlayer.m_nview.GetZDO());
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null) list.Add(zdo);
        }
        return list;
    }
}

public partial class ZDO
{
    public void SetPrefab(int prefab) => m_prefab = prefab;
}

public static partial class ZDOVars
{
    public static readonly int s_bossCount = "bosscount".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
}

public partial class ZRoutedRpc
{
    public void Register<T, U, V, W, X, Y>(string name, Action<long, T, U, V, W, X, Y> f) => Add(name, new RpcMethod(f, typeof(T), typeof(U), typeof(V), typeof(W), typeof(X), typeof(Y)));
}

internal static partial class VanillaPrefabs
{
    // The valkyrie, the seagull and the greydwarfs of the guard fight; the cart with its rope points; the cart's fee; a hen
    // that fights as a monster. Named to run after the other [More] methods.
    [More]
    static void Walkueren()
    {
        foreach (string item in new[] { "LoxMeat", "YmirRemains" })
            if (s_all.Find(p => p.name == item) == null) Item(item, "$item_" + item.ToLowerInvariant(), 50, 1f);
        GameObject hen = s_all.Find(p => p.name == "Hen");
        if (hen.GetComponent<MonsterAI>() == null)
        {
            Object.DestroyImmediate(hen.GetComponent<BaseAI>());
            hen.AddComponent<MonsterAI>();
        }
        GameObject valkyrie = Make("Valkyrie", typeof(Valkyrie));
        var hand = new GameObject("attach");
        hand.transform.SetParent(valkyrie.transform, false);
        hand.transform.localPosition = new Vector3(0f, -2f, 0f);
        valkyrie.GetComponent<Valkyrie>().m_attachPoint = hand.transform;
        valkyrie.AddComponent<Animator>();
        GameObject gull = Make("Seagal", typeof(RandomFlyingBird), typeof(Animator));
        gull.GetComponent<RandomFlyingBird>().m_flyingModel = new GameObject("flying");
        gull.GetComponent<RandomFlyingBird>().m_flyingModel.transform.SetParent(gull.transform, false);
        foreach (string name in new[] { "Greydwarf_Elite", "Greydwarf_Shaman" })
        {
            Humanoid greydwarf = Make(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI)).GetComponent<Humanoid>();
            greydwarf.m_name = "$enemy_" + name.ToLowerInvariant().Replace("_", "");
            greydwarf.m_health = 60f;
            greydwarf.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_all.Find(p => p.name == "Greydwarf_ragdoll") } };
        }
        GameObject cart = s_all.Find(p => p.name == "Cart");
        Vagon vagon = cart.GetComponent<Vagon>();
        foreach (string point in new[] { "AttachPoint", "LineAttach0", "LineAttach1" })
            new GameObject(point).transform.SetParent(cart.transform, false);
        vagon.m_attachPoint = cart.transform.Find("AttachPoint");
        vagon.m_lineAttachPoints0 = cart.transform.Find("LineAttach0");
        vagon.m_lineAttachPoints1 = cart.transform.Find("LineAttach1");
        cart.AddComponent<LineRenderer>();
    }
}

namespace SoftReferenceableAssets
{
    // An asset loaded by name when asked for: here, the scene's prefab of that name.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        readonly string m_name;

        public SoftReference(string name)
        {
            m_name = name;
            Asset = null;
        }

        public T Asset { get; private set; }

        public void Load() => Asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(m_name) as T : null;
    }
}
