// Stand-in for the game's incinerator and what it touches: the lever and burn coroutine, area damage (Aoe), wear, effects, placing a piece by its ghost, recipes by item, crafting skill, global keys.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// The lever asks the owner to burn the contents: after a short delay a lightning strikes and the contents are gone.
public partial class Incinerator
{
    public ZNetView m_nview;
    public Container m_container;
    public GameObject m_lightingAOEs;
    public float m_effectDelayMin = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_RequestIncinerate", RPC_RequestIncinerate);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnIncinerate(Humanoid user)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestIncinerate");
        return true;
    }

    public void RPC_RequestIncinerate(long uid)
    {
        if (m_nview.IsOwner()) StartCoroutine(Incinerate(uid));
    }

    public IEnumerator Incinerate(long uid)
    {
        yield return new WaitForSeconds(m_effectDelayMin);
        Instantiate(m_lightingAOEs, transform.position, transform.rotation);
        m_container.GetInventory().RemoveAll();
    }
}

// Area damage (a lightning strike and the like): what it would deal, as data.
public partial class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_attackForce;
    public float m_knockBackForce;
    public float m_damageSelf;
    public float m_chainStartChance;
    public Vector2 m_launchForceMinMax;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain = true;
    public bool m_launchCharacters;
    public int m_rayMask;
    public string m_statusEffect = "";
    public string m_statusEffectIfBoss = "";
    public string m_statusEffectIfPlayer = "";
    public int m_statusEffectHash;
    public int m_statusEffectIfBossHash;
    public int m_statusEffectIfPlayerHash;
    public GameObject m_spawnOnHitTerrain;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public partial class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}

public partial class TerrainModifier : MonoBehaviour { }

public partial class ZNetView
{
    // Set while a ghost or effect is made: its ZNetView gets no ZDO.
    public static bool m_forceDisableInit;
}

[System.Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
    }
}

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore }

    [System.Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_fire, m_lightning;
    }
}

public partial class Piece
{
    public EffectList m_placeEffect = new EffectList();

    public partial class Requirement
    {
        public bool m_upgraderResource;

        // What crafting at that quality costs: the first level m_amount, each further one m_amountPerLevel per level.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public partial class ObjectDB
{
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public int m_maxQuality = 1;
        }
    }

    // The item as an object on the ground (amount 0: the whole stack).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public partial class Inventory
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Room for that many: the free space of stacks of the item plus the empty slots.
    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        int room = m_inventory.Where(i => SameKind(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }
}

public partial class Skills
{
    // Level per skill, 0 to 100.
    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;
}

// Building: the chosen piece's ghost shows where it would stand; placing fails with a message while the status is not valid.
public partial class Player
{
    public enum PlacementStatus { Valid, Invalid, ExtensionMissingStation, NoRayHits, NeedCultivated, PrivateZone, NoBuildZone, MoreSpace }

    public readonly Skills m_skills = new Skills();
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_placementGhostValid;
    Piece m_buildPiece;

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);

    // The ghost of the selected piece is a copy of it, made when the selection changes, on a layer the placement ray leaves out.
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_buildPiece = GetSelectedPiece();
        if (m_buildPiece == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(m_buildPiece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone) => UpdateToolGhost();

    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;
}

public partial class MessageHud
{
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool insertFront, bool localize) => ShowMessage(type, text, amount, icon);
}

public enum GlobalKeys { NoCraftCost, KeepEquipped = 19, DeleteItems = 20, DeleteUnequipped = 21, NoGrave = 23, KeepInventory, DeathKeepEquip, DeathDeleteUnequipped, DeathDeleteItems, PlayerEvents }

public partial class ZoneSystem
{
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
}

internal static partial class VanillaPrefabs
{
    // The incinerator with its strike and look, the iron bar piece, the lightning effect, the coils' materials.
    [More]
    static void Incineration()
    {
        GameObject incinerator = s_all.Find(p => p.name == "incinerator");
        incinerator.AddComponent<WearNTear>();
        var look = new GameObject("model");
        look.transform.SetParent(incinerator.transform, false);
        look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "Obliterator_mat" };
        GameObject strike = Make("Incinerator_Lightning_AOE", typeof(Aoe));
        strike.GetComponent<Aoe>().m_damage.m_lightning = 90f;
        strike.GetComponent<Aoe>().m_attackForce = 60f;
        incinerator.GetComponent<Incinerator>().m_lightingAOEs = strike;
        GameObject bar = Make("metalbar_1x2", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        new GameObject("new").transform.SetParent(bar.transform, false);
        GameObject bolt = Make("fx_Lightning", typeof(Aoe));
        new GameObject("terrain", typeof(TerrainOp), typeof(TerrainModifier)).transform.SetParent(bolt.transform, false);
        foreach (string name in new[] { "Copper", "Silver", "DragonTear", "Eitr", "QueenDrop", "Gold", "FrozenKingDrop" })
            Item(name, "$item_" + name.ToLowerInvariant(), 50, 1f);
    }
}
