/*
 * Makes juvenile animals leashable and carries their state over when they grow up. AddTameable
 * adds a Tameable to every scene prefab that has Growup and Character but lacks one. CopyState
 * copies the name, feeder, escape mark and tie data from the young animal's ZDO to the adult's,
 * and Relink moves an active leash link to the adult. Two patches make a leashed animal with
 * AnimalAI follow its holder and show tamed animals without MonsterAI as happy. PanelDrag lets a
 * UI panel be moved by dragging its background and reset by double-clicking.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace GC.Server.Leash;

// Young animals.

internal static class Young
{
    /// <summary>
    /// Optional extra check. When it is null, any animal that passes CanAttack may fight.
    /// </summary>
    internal static Func<Character, bool> FightAllowed;

    // Juvenile variants have no Tameable component, so they cannot be leashed or fed.
    internal static void AddTameable()
    {
        // Runs only once the scene's prefab list exists.
        if (ZNetScene.instance == null) { return; }
        List<string> added = new();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab != null && prefab.GetComponent<Growup>() != null
                && prefab.GetComponent<Character>() != null && prefab.GetComponent<Tameable>() == null)
            {
                // Added to the prefab, so every instance spawned later carries it.
                prefab.AddComponent<Tameable>();
                added.Add(prefab.name);
            }
        }
        if (added.Count > 0)
        {
            Plugin.Log.LogInfo("Tierleinen: Jungtiere lassen sich anleinen und streicheln: " + string.Join(", ", added));
        }
    }

    // Only an animal with an AI and weapons of its own may fight.
    internal static bool CanAttack(Link link)
    {
        if (link.Ai == null) { return false; }
        // Default items are the animal's built-in weapons. Without any, there is nothing to attack
        // with.
        if (link.Animal is not Humanoid body || body.m_defaultItems == null
            || body.m_defaultItems.Length == 0) { return false; }
        return FightAllowed == null || FightAllowed(link.Animal);
    }

    // Name, feeder, escape mark and leash knot carry over from the young animal to the grown one.
    internal static void CopyState(Character young, Character adult)
    {
        ZNetView from = young.m_nview;
        ZNetView to = adult.m_nview;
        if (from == null || !from.IsValid() || to == null || !to.IsValid()) { return; }
        ZDO data = from.GetZDO();
        ZDO target = to.GetZDO();
        string name = data.GetString(ZDOVars.s_tamedName, "");
        // The name author is copied only along with a name.
        if (name.Length > 0)
        {
            target.Set(ZDOVars.s_tamedName, name);
            string who = data.GetString(ZDOVars.s_tamedNameAuthor, "");
            if (who.Length > 0) { target.Set(ZDOVars.s_tamedNameAuthor, who); }
        }
        long fed = data.GetLong(Care.FeederHash, 0L);
        // A feeder of 0 means none. The skill falls back to -1 when it is missing.
        if (fed != 0L)
        {
            target.Set(Care.FeederHash, fed);
            target.Set(Care.FeederSkillHash, data.GetFloat(Care.FeederSkillHash, -1f));
        }
        if (data.GetBool(Plugin.EscapedHash, false)) { target.Set(Plugin.EscapedHash, true); }
        // All tie fields are copied together. The post position falls back to the adult's own
        // position.
        if (Posts.IsTied(data))
        {
            target.Set(Plugin.TiedHash, 1, false);
            target.Set(Plugin.LeashIdHash, data.GetString(Plugin.LeashIdHash, ""));
            target.Set(Plugin.PostHash, data.GetVec3(Plugin.PostHash, adult.transform.position));
            target.Set(Plugin.TierHash, data.GetInt(Plugin.TierHash, 0), false);
            target.Set(Plugin.MinLengthHash, data.GetFloat(Plugin.MinLengthHash, 0f));
            target.Set(Plugin.MaxLengthHash, data.GetFloat(Plugin.MaxLengthHash, 0f));
            target.Set(Plugin.BonusHash, data.GetFloat(Plugin.BonusHash, 0f));
        }
    }

    // A leashed young animal hands its leash over to its grown self.
    internal static void Relink(Character young, Character adult, string message = "gcls_grown")
    {
        // Checking Active.Count first skips the lookup when no leash is in use.
        if (young == null || Links.Active.Count == 0) { return; }
        Link link = Links.ForAnimal(young);
        Tameable tame = adult.GetComponent<Tameable>();
        if (link == null || link.Holder == null || tame == null) { return; }
        // The old link is forgotten before Attach, but its fields are still read to rebuild the
        // link on the adult.
        Links.Forget(link);
        if (Links.Attach(link.Holder, tame, link.Item, link.Tier, link.PrevFollow, link.PrevPatrol) != null
            && link.Holder == Player.m_localPlayer)
        {
            Gc.TopLeft(GcLoc.Get(message, tame.GetHoverName()));
        }
    }
}

// Keeps the leashed animal coming.
[HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
internal static class LeashAnimalAIPatch
{
    private static void Postfix(AnimalAI __instance, float dt, bool __result)
    {
        // Follows only when the original UpdateAI returned true.
        if (!__result || Links.Active.Count == 0 || __instance.m_character == null) { return; }
        // A traveling link or a link without a holder leaves the AI alone.
        if (Links.ForAnimal(__instance.m_character) is not { } link
            || link.Traveling || link.Holder == null) { return; }
        __instance.Follow(link.Holder.gameObject, dt);
    }
}

// A tamed animal without a MonsterAI shows as happy.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
internal static class YoungStatusPatch
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        // A missing MonsterAI would otherwise give no proper status, so a tamed animal reads as
        // happy.
        if (__instance.m_monsterAI == null && __instance.m_character != null && __instance.m_character.IsTamed())
        {
            __result = "$hud_tamehappy";
        }
    }
}

// Movable panels: drag a panel by its background, double-click to put it back.
internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
{
    /// <summary>
    /// Receives the drag delta in the panel's unscaled units.
    /// </summary>
    public Action<Vector2> Moved;
    /// <summary>
    /// Called once at the end of a drag that had started on the background.
    /// </summary>
    public Action Done;
    /// <summary>
    /// Called on a double-click on the background.
    /// </summary>
    public Action Reset;
    public Func<bool> Allowed;
    private bool dragging;

    // Buttons, sliders and inventory slots keep their own drags.
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Decided once at drag start: a drag that began on a button or slot never moves the panel.
        dragging = (Allowed == null || Allowed()) && OnBackground(eventData.pointerPressRaycast.gameObject);
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Dividing by scale converts screen pixels to panel units: 20 px at scale 2 moves 10. The
        // floor of 0.0001 avoids dividing by zero.
        if (dragging) { Moved?.Invoke(eventData.delta / Mathf.Max(0.0001f, transform.lossyScale.x)); }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!dragging) { return; }
        dragging = false;
        Done?.Invoke();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        bool background = OnBackground(eventData.pointerPressRaycast.gameObject);
        if (eventData.clickCount >= 2 && background && (Allowed == null || Allowed())) { Reset?.Invoke(); }
    }

    /// <summary>
    /// A drag cut short by hiding the panel stops without calling Done.
    /// </summary>
    private void OnDisable() => dragging = false;

    /// <summary>
    /// A null hit counts as background. Any hit under a Selectable or an InventoryElement does not.
    /// </summary>
    private static bool OnBackground(GameObject hit) =>
        hit == null || (hit.GetComponentInParent<Selectable>() == null && hit.GetComponentInParent<InventoryElement>() == null);

    // A transparent, panel-sized raycast target behind the content, so the whole panel can be grabbed.
    internal static Image Frame(Transform parent, float margin)
    {
        GameObject shield = new("GC_DragFrame", typeof(RectTransform));
        shield.transform.SetParent(parent, false);
        // First sibling draws behind the content, so controls above it still receive the raycast
        // first.
        shield.transform.SetAsFirstSibling();
        RectTransform rect = (RectTransform)shield.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // The margin extends the frame past each edge: a margin of 10 makes it 20 wider and 20
        // taller.
        rect.offsetMin = new Vector2(-margin, -margin);
        rect.offsetMax = new Vector2(margin, margin);
        Image image = shield.AddComponent<Image>();
        // Fully transparent, but it still receives raycasts, so empty parts of the panel can be
        // grabbed.
        image.color = new Color(0f, 0f, 0f, 0f);
        image.raycastTarget = true;
        return image;
    }
}
