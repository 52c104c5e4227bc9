// Stand-in for the game's build mode and farming: building with a tool's piece table (ghost, ray, placing), the ground (heightmaps, cultivated soil, water level), plants, the camera, popups and the button names of the input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Humanoid
{
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public partial class Player
{
    public enum RequirementMode
    {
        CanBuild,
    }

    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    public float m_maxPlaceDistance = 8f;
    public Transform m_eye;
    public bool m_noPlacementCost;
    public float m_placePressedTime = -1000f;
    public float m_stamina = 100f;

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacement(true, Time.deltaTime);
        UpdateTeleport(Time.deltaTime);
        UpdateStealth(Time.deltaTime);
    }

    // Build mode each frame: the build menu key, the ghost, and a place press (the attack button, or a press stamped
    // into m_placePressedTime) places the selected piece.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (takeInput) UpdateBuildGuiInput();
        UpdatePlacementGhost(false);
        if (takeInput && ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
        if (Time.time - m_placePressedTime < 0.2f)
        {
            m_placePressedTime = -1000f;
            Piece selected = GetSelectedPiece();
            if (selected != null) TryPlacePiece(selected);
        }
    }

    // The build menu key opens and shuts the piece selection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput()
    {
        if (ZInput.GetButtonDown("BuildMenu") && Hud.instance != null && Hud.instance.m_pieceSelectionWindow != null)
            Hud.instance.m_pieceSelectionWindow.SetActive(!Hud.IsPieceSelectionVisible());
    }

    // With a tool, the ghost of the selected piece stands where the camera's ray meets the world, valid or not.
    public void UpdateToolGhost()
    {
        Piece selected = GetSelectedPiece();
        if (m_placementGhost == null || selected != m_buildPiece) SetupPlacementGhost();
        if (selected == null) return;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
        }
        else
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = point;
            bool cultivated = heightmap != null && heightmap.IsCultivated(point);
            m_placementStatus = selected.m_cultivatedGroundOnly && !cultivated ? PlacementStatus.NeedCultivated : PlacementStatus.Valid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The camera's ray within reach of the eye: where it hits, the piece or heightmap hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (GameCamera.instance == null) return false;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask)) return false;
        if (m_eye == null || Vector3.Distance(m_eye.position, hit.point) > m_maxPlaceDistance) return false;
        point = hit.point;
        // The stand-in's ground is flat.
        normal = Vector3.up;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    // Places the selected piece at the ghost when the ghost is valid and the player has what it costs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.ExtensionMissingStation ? "$msg_extensionmissingstation" : "$msg_invalidplacement");
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost)
            foreach (Piece.Requirement req in piece.m_resources) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece built = placed.GetComponent<Piece>();
        if (built != null) built.SetCreator(GetPlayerID());
    }

    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(req => req.m_resItem == null || m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount);
}

public partial class Inventory
{
    // Takes that many of the named item, from the last stacks first.
    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Attack m_attack = new Attack();
        }
    }
}

[Serializable]
public partial class Attack
{
    public float m_attackStamina = 20f;
}

public partial class Piece
{
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public float m_extraPlacementDistance;
}

// One of the available pieces is selected.
public partial class PieceTable
{
    public Piece m_selected;

    public Piece GetSelectedPiece() => m_selected != null && m_availablePieces.Contains(m_selected) ? m_selected : null;
}

// Changes the ground where it is placed (the cultivator's ring cultivates), then goes.
public partial class TerrainOp : MonoBehaviour
{
    public float m_radius = 2f;

    public void Awake()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        if (hm != null) hm.Cultivate(transform.position, m_radius);
        Destroy(gameObject);
    }
}

public partial class TerrainModifier : MonoBehaviour { }

public partial class Plant : MonoBehaviour
{
    public float m_growRadius = 1f;
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_needCultivatedGround;
    public float m_attachDistance;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
}

public partial class Pickable : MonoBehaviour { }

// A flat square of ground, m_width wide around its position, at its height, of one biome; cultivated in circles.
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Mistlands = 512,
    }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public float m_width = 64f;
    public Biome m_biome = Biome.Meadows;
    readonly List<(Vector3 center, float radius)> m_cultivated = new List<(Vector3, float)>();

    // Its collider is the ground's surface, on the terrain layer.
    public void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        if (GetComponent<Collider>() == null)
        {
            BoxCollider ground = gameObject.AddComponent<BoxCollider>();
            ground.size = new Vector3(m_width, 1f, m_width);
            ground.center = new Vector3(0f, -0.5f, 0f);
        }
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && h.Covers(point));

    bool Covers(Vector3 p)
    {
        Vector3 c = transform.position;
        return Math.Abs(p.x - c.x) <= m_width / 2f && Math.Abs(p.z - c.z) <= m_width / 2f;
    }

    public float GetHeight() => transform.position.y;
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add((center, radius));

    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Any(c =>
        (new Vector2(worldPos.x, worldPos.z) - new Vector2(c.center.x, c.center.z)).sqrMagnitude <= c.radius * c.radius);
}

public partial class ZoneSystem
{
    public float m_waterLevel = 30f;

    // The ground's height under the point; without ground, the point's own.
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        return hm != null ? hm.GetHeight() : p.y;
    }
}

// Keeps heat and cold off plants within its radius.
public partial class ShieldGenerator : MonoBehaviour
{
    static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();
    public float m_radius = 10f;

    public void Awake() => s_generators.Add(this);
    public void OnDestroy() => s_generators.Remove(this);

    public static bool IsInsideShield(Vector3 point) => s_generators.Any(g => g != null && Vector3.Distance(g.transform.position, point) < g.m_radius);
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

// Time of day: 0 and 1 are midnight, 0.5 is noon.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = 0.5f;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    public float m_staminaBarFlashTime;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.activeSelf;
    public void StaminaBarEmptyFlash() => m_staminaBarFlashTime = Time.time;
}

public partial class Minimap
{
    // The big map; open while active.
    public GameObject m_largeRoot;

    public static bool IsOpen() => instance != null && instance.m_largeRoot != null && instance.m_largeRoot.activeSelf;
}

public partial class Chat
{
    // The chat had the keyboard in the last frame.
    public bool m_wasFocused;
}

// The game's named buttons on their keys.
public static partial class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["BuildMenu"] = KeyCode.Mouse1, ["Use"] = KeyCode.E, ["Jump"] = KeyCode.Space,
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public partial class PlayerController : MonoBehaviour
{
    // Input is held back until this time (after closing a menu, for one).
    public static float m_inputDelayUntil;

    public static bool HasInputDelay => Time.time < m_inputDelayUntil;
}

public delegate void PopupButtonCallback();

public partial class PopupBase { }

// Asks yes or no; the popup's buttons call these.
public partial class YesNoPopup : PopupBase
{
    public readonly string m_header;
    public readonly string m_text;
    public readonly PopupButtonCallback m_yesCallback;
    public readonly PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool pauseGame = true)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

public partial class UnifiedPopup
{
    // The popups shown, the top one in front.
    public readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    public static void Push(PopupBase popup)
    {
        if (instance == null) return;
        instance.m_popups.Push(popup);
        instance.m_panel.SetActive(true);
    }

    public static void Pop()
    {
        if (instance == null || instance.m_popups.Count == 0) return;
        instance.m_popups.Pop();
        instance.m_panel.SetActive(instance.m_popups.Count > 0);
    }
}

public partial class ZNetScene
{
    // The owner destroys a networked object: its ZDO goes, then the object.
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsOwner()) return;
        ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }
}

public partial class ZNetView
{
    // Kept with the saved world; loaded beyond the usual object range.
    public bool m_persistent;
    public bool m_distant;
}

public partial class ZDO
{
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
}

internal static partial class VanillaPrefabs
{
    // The cultivator: its piece table with the cultivating ring and a sapling (its seeds, what it grows into), and the player's eye.
    [More]
    static void Farming()
    {
        var tableObject = new GameObject("_CultivatorPieceTable");
        tableObject.transform.SetParent(s_root.transform, false);
        PieceTable table = tableObject.AddComponent<PieceTable>();

        GameObject ring = Make("cultivate_v2", typeof(Piece), typeof(TerrainOp));
        ring.GetComponent<Piece>().m_name = "$piece_cultivate";
        table.m_pieces.Add(ring);

        Item("Cultivator", "$item_cultivator", 1, 5f);
        s_all[s_all.Count - 1].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Item("CarrotSeeds", "$item_carrotseeds", 100, 0.1f);
        ItemDrop seeds = s_all[s_all.Count - 1].GetComponent<ItemDrop>();

        GameObject grown = Make("Pickable_Carrot", typeof(ZNetView), typeof(Pickable));
        GameObject sapling = Make("sapling_carrot", typeof(ZNetView), typeof(Piece), typeof(Plant));
        Piece piece = sapling.GetComponent<Piece>();
        piece.m_name = "$piece_sapling_carrot";
        piece.m_cultivatedGroundOnly = true;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds, m_amount = 1 } };
        Plant plant = sapling.GetComponent<Plant>();
        plant.m_growRadius = 0.5f;
        plant.m_grownPrefabs = new[] { grown };
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
        plant.m_needCultivatedGround = true;
        table.m_pieces.Add(sapling);

        GameObject player = s_all.First(p => p.name == "Player");
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.GetComponent<Player>().m_eye = eye.transform;
    }
}
