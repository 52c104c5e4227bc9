// Stand-in for the game's creatures and players: Character (faction, tameness, health in its ZDO, damage by RPC), Humanoid, Player, HitData, Ragdoll, PlayerProfile.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        PlayerSpawned,
        TrainingDummy,
        Dverger,
    }

    public ZNetView m_nview;
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    // A hit sent to the owner of the character, which applies it in RPC_Damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        BlockAttack(hit, hit.GetAttacker());
        ApplyDamage(hit, true, true);
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    // What the crosshair points at; the host or a test sets it.
    public GameObject m_hovering;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    // The player has entered the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        // Unlike the game's Player.OnSpawned, which also plays the spawn effects, this stub only
        // writes the player's name to the log.
        Debug.Log("Player " + GetPlayerName() + " spawned");
    }

    // Shown on the player's screen (MessageHud); GameHost.Messages records it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public GameObject GetHoverObject() => m_hovering;

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";
}

// One hit: its damage by kind and who struck it.
public partial class HitData
{
    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // What hurts a creature; chop and pickaxe damage only work on trees and rocks.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal void Write(ZPackage pkg)
        {
            foreach (float v in new[] { m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit }) pkg.Write(v);
        }

        internal void Read(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle(); m_blunt = pkg.ReadSingle(); m_slash = pkg.ReadSingle(); m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle(); m_pickaxe = pkg.ReadSingle(); m_fire = pkg.ReadSingle(); m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle(); m_poison = pkg.ReadSingle(); m_spirit = pkg.ReadSingle();
        }
    }

    // The attacking character, if its object is loaded here.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void Serialize(ZPackage pkg)
    {
        m_damage.Write(pkg);
        pkg.Write(m_attacker);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_ranged);
        pkg.Write((int)m_skill);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.Read(pkg);
        m_attacker = pkg.ReadZDOID();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_ranged = pkg.ReadBool();
        m_skill = (Skills.SkillType)pkg.ReadInt();
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

// The player's character file: name and id.
public partial class PlayerProfile
{
    readonly long m_playerID;
    readonly string m_playerName;

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}
