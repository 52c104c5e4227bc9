// Stand-in for the game's parts around the animals: effects made for an object, the enemy HUD, the camera's zoom, the skills window, biomes, ragdolls' loot, network time and player list, object removal, map pins, texts above creatures, damage texts, liquids, areas, the sound mixer, and the ZDO keys they share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// Effects (sounds, particles) spawned at a point; the stand-in makes the prefabs' objects and nothing more.
public partial class EffectList
{
    // Made for an object (the ZDO it belongs to); the effects are made at the place as without one.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID targetZDO) =>
        Create(basePos, baseRot, baseParent, scale, variant);

    public bool HasEffects() => m_effectPrefabs.Any(e => e != null && e.m_prefab != null);
}

public partial struct Vector2i
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The health bars and star counts above creatures near the player.
public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public UnityEngine.UI.Text m_name;
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == player || m_huds.ContainsKey(character)) continue;
            if (Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance) continue;
            ShowHud(character);
        }
        UpdateHuds(player, null, Time.deltaTime);
    }

    void ShowHud(Character character)
    {
        GameObject prefab = character.IsBoss() ? m_baseHudBoss : m_baseHud;
        GameObject gui = prefab != null ? Instantiate(prefab, m_hudRoot != null ? m_hudRoot.transform : transform) : new GameObject("EnemyHud");
        var data = new HudData { m_character = character, m_ai = character.GetBaseAI(), m_gui = gui };
        data.m_level2 = gui.transform.Find("level_2") as RectTransform;
        data.m_level3 = gui.transform.Find("level_3") as RectTransform;
        data.m_name = gui.transform.Find("Name")?.GetComponent<UnityEngine.UI.Text>();
        m_huds[character] = data;
    }

    // Drops the huds of creatures that are gone, shows the star rows by level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (Character gone in m_huds.Keys.Where(c => c == null).ToList())
        {
            Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }
        foreach (HudData data in m_huds.Values)
        {
            int level = data.m_character.GetLevel();
            if (data.m_level2 != null) data.m_level2.gameObject.SetActive(level == 2);
            if (data.m_level3 != null) data.m_level3.gameObject.SetActive(level == 3);
            if (data.m_name != null) data.m_name.text = data.m_character.GetHoverName();
        }
    }
}

// The player's camera: distance by mouse wheel.
public partial class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    /// <summary>
    /// This stub only clamps m_distance to the mouse wheel each frame and never moves or turns a
    /// camera, unlike the game's camera, which also places itself behind the player.
    /// </summary>
    public void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - Input.mouseScrollDelta.y * m_zoomSens * dt, m_minDistance, m_maxDistance);
    }
}

// The skills window: one row per skill the player has.
public partial class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var row = new GameObject("SkillElement");
            row.AddComponent<UITooltip>().Set("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant(), skill.m_info.m_description);
            m_elements.Add(row);
        }
    }
}

// The biome at a point.
public partial class Heightmap : MonoBehaviour
{
    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.GetBiome(point) ?? Biome.Meadows;
}

public partial class Ragdoll
{
    public float m_ttl = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLootList(CharacterDrop characterDrop)
    {
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        m_nview.GetZDO().Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            m_nview.GetZDO().Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
            m_nview.GetZDO().Set("drop_amount" + i, drops[i].Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot(Vector3 center)
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int count = m_nview.GetZDO().GetInt(ZDOVars.s_drops);
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetInt("drop_hash" + i));
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, m_nview.GetZDO().GetInt("drop_amount" + i)));
        }
        CharacterDrop.DropItems(drops, center, 0.5f);
    }
}

public partial class ZNet
{
    // The world's clock: game time since the world began.
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.timeAsDouble);
    /// <summary>
    /// Both clocks here are this process's Unity time since startup, so they start again at zero on
    /// each run instead of going on from a world time kept with the save, as the game's network
    /// clock does.
    /// </summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
}

public partial class ZNetView
{
    // Removes the object and its ZDO for every session.
    public void Destroy()
    {
        ZDO zdo = m_zdo;
        UnityEngine.Object.Destroy(gameObject);
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
    }
}

public static partial class ZDOVars
{
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
}

public static partial class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
}

public partial class ZDO
{
    // A ZDOID is kept under two keys: its session and its number.
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key);
        uint id = (uint)GetLong(hashPair.Value);
        return user == 0L && id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    // Kept when the world is saved; off for objects that only live in this session.
    public bool Persistent { get; set; } = true;

    // Changes whenever the data changes.
    public uint DataRevision
    {
        get
        {
            unchecked
            {
                int hash = 17;
                foreach (var pair in m_ints) hash = hash * 31 + HashCode.Combine(pair.Key, pair.Value);
                foreach (var pair in m_floats) hash = hash * 31 + HashCode.Combine(pair.Key, pair.Value);
                foreach (var pair in m_longs) hash = hash * 31 + HashCode.Combine(pair.Key, pair.Value);
                foreach (var pair in m_strings) hash = hash * 31 + HashCode.Combine(pair.Key, pair.Value);
                foreach (var pair in m_vec3) hash = hash * 31 + HashCode.Combine(pair.Key, pair.Value);
                return (uint)hash;
            }
        }
    }
}

public partial class ZNet
{
    // A player of the session as the server lists them.
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    // This session's player and every connected peer's.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null) list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_host = "local", m_characterID = local.GetZDOID(), m_publicPosition = true, m_position = local.transform.position });
        foreach (ZNetPeer peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID, m_publicPosition = true, m_position = peer.m_refPos });
        return list;
    }

    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault(p => p.m_server);
}

public partial class ZNetPeer
{
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    // The first child of that name, searched through the whole hierarchy.
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent.GetComponentsInChildren<Transform>(true))
            if (child != aParent && child.name == aName) return child;
        return null;
    }
}

public partial class Game
{
    public static float m_skillGainRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_carryWeightRate = 1f;
    public static int m_worldLevel;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool onlyIfZero = false)
    {
        m_playerStats.TryGetValue(stat, out float value);
        if (!onlyIfZero || value == 0f) m_playerStats[stat] = value + amount;
    }
}

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, TamingPets, CreatureTamed }

public partial class ZoneSystem
{
    // The ground below a point: the highest collider top under it.
    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }
}

public partial class Piece
{
    public long m_creator;
    public int m_comfort;
    public bool m_canBeRemoved = true;
}

public partial class ZNetScene
{
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    // Every loaded object is in the active area here, and its area is always ready.
    public bool OutsideActiveArea(Vector3 point) => false;
    public bool IsAreaReady(Vector3 point) => true;

    // Objects whose ZDO is gone (removed by the server or another session) leave the scene.
    public void Update()
    {
        // This stub only removes objects whose ZDO has become invalid; unlike the game's scene, it
        // never makes objects for ZDOs that newly appear, so they have to be created by other
        // means.
        foreach (KeyValuePair<ZDO, ZNetView> gone in m_instances.Where(p => !p.Key.IsValid()).ToList())
            if (gone.Value != null) UnityEngine.Object.Destroy(gone.Value.gameObject);
    }
}

// The map: pins and which kinds are shown.
public partial class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, 17).ToArray();
    public List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// The game's input layer over the engine's: the mouse wheel.
public static partial class ZInput
{
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

// Texts above the players' and creatures' heads.
public partial class Chat
{
    public class NpcText
    {
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public string m_topic;
        public string m_text;
        public bool m_large;
        public string m_shown;

        public void UpdateText() => m_shown = Localization.instance.Localize(m_text);
    }

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    public NpcText FindNpcText(GameObject go) => m_npcTexts.FirstOrDefault(t => t.m_go == go);

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        var npc = new NpcText { m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_topic = topic, m_text = text, m_large = large };
        npc.UpdateText();
        m_npcTexts.Add(npc);
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(t => t.m_go == talker);
}

// Numbers and words that pop up where a hit landed.
public partial class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public readonly List<(TextType type, Vector3 pos, string text)> m_shown = new List<(TextType, Vector3, string)>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Both overloads only record the type, place and text, and the player flag is ignored; unlike
    /// the game, which shows the text floating at the hit, nothing is drawn.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_shown.Add((type, pos, text));
    /// <summary>
    /// The amount is recorded rounded to a whole number, for example 12.6 is kept as "13".
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => m_shown.Add((type, pos, dmg.ToString("0")));
}

public enum LiquidType { Water, Tar, All = 10 }

// Water and tar surfaces; the stand-in's world has a sea level far below.
public partial class Floating : MonoBehaviour
{
    /// <summary>
    /// Every point counts as dry here, so anything that checks for water or tar never finds any.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => -10000f;
}

// Areas with an effect on what is inside (a player's base near a fire or bed).
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;

    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius);
}

// The world's generator: the biome of a place.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.FindBiome(point);
}

// The game's sound mixer.
public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
