/*
 * Holds the state of one leash between a player and a tamed animal: the holder, the item, the
 * animal's components, timers, follow and travel flags, bond stats and pending go-to or attack
 * commands. Its computed properties turn the leash tier, item quality, bond range and current
 * length ratio into the distance thresholds for slack, free, drag, strain and slip.
 */
using UnityEngine;

namespace GC.Server.Leash;

internal sealed class Link
{
    public Player Holder;
    public ItemDrop.ItemData Item;
    public Tameable Tame;
    public Character Animal;
    public MonsterAI Ai;
    public ZNetView View;
    public Tier Tier;
    public string ItemId = "";
    public float Load = 1f;
    public float NextCheck;
    public float Stretched;
    public float NextWearMessage;
    public bool Traveling;
    public bool Ridden;
    public BondStats WhistleBond = BondStats.None;
    public float WhistleUntil;
    public BondStats WhistleBase;
    public BondStats WhistleCombined;
    public BondStats Bond = BondStats.None;

    public int TravelSlot;
    public GameObject PrevFollow;
    public bool PrevPatrol;
    public float DragUntil;
    public string BondJson;
    public Vector3? GoTo;
    public float GoToSince;
    public bool GoToReached;
    public Character AttackTarget;
    public float AttackSince;
    public float StuckSince = -1f;
    public float StuckAt;
    /// <summary>
    /// When no item is set, quality counts as 1 so the length and bonus lookups still have a valid
    /// level.
    /// </summary>
    private int Quality => Item == null ? 1 : Item.m_quality;
    public float Bonus => Plugin.LeashBonus(Tier, Quality);

    /// <summary>
    /// Also drops PaidOut to zero, so Ratio falls back to the item's set ratio once a command ends.
    /// </summary>
    public void ClearCommands()
    {
        GoTo = null;
        GoToReached = false;
        AttackTarget = null;
        PaidOut = 0f;
    }

    private float SetRatio => Plugin.LengthRatio(Tier, Item, Quality);
    /// <summary>
    /// Paid-out length can only lengthen the leash beyond its set ratio, never shorten it.
    /// </summary>
    public float Ratio => Mathf.Max(SetRatio, PaidOut);
    /// <summary>
    /// Slightly under 1 so that a set ratio of about 1 still counts as full length.
    /// </summary>
    public bool Shortened => SetRatio < 0.999f;
    /// <summary>
    /// Bond range adds to the tier's maximum length, and the result is scaled by Ratio for
    /// StrainFrom.
    /// </summary>
    public float FullStrainFrom => Plugin.MaxLength(Tier, Quality) + Bond.Range;
    public float SlackUntil => Plugin.MinLength(Tier, Quality) * Ratio;
    public float StrainFrom => FullStrainFrom * Ratio;
    /// <summary>
    /// FreeUntil, DragFrom and SlipFrom are all derived from the scaled strain distance, so
    /// shortening the leash moves every threshold together.
    /// </summary>
    public float FreeUntil => Plugin.FreeUntil(StrainFrom);
    public float DragFrom => Plugin.DragFrom(StrainFrom);
    public float SlipFrom => Plugin.SlipFrom(StrainFrom);
    public float NextFetch;
    public float ForageTime;
    public float NextBearGuard;
    public float PaidOut;
    public bool HolderMoving;
    public float LastMoving;
    public float FollowAt;
    public Vector3 HesitateAt;
}
