/*
 * Lets building pieces that match configured patterns serve as posts for leashes, and manages the
 * knots that hold tied animals there. AttachTo gives allowed pieces a LeashPost component.
 * HoverText and Interact then either tie the player's leashes to a post or take a knot off it. Tie
 * spawns a knot network object that stores the serialized leash item and marks the animal's ZDO as
 * tied. TickTied runs for each tied animal to draw its rope, keep it near the post and free it
 * once its knot stays missing. Taking or dropping a knot goes through server RPCs that share the
 * Taken table, so only one request per knot succeeds, and Cleanup prunes destroyed objects and
 * stale ids from the static tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash;

// The anchors of the leashes. Every piece matching the config LeashPosts
// (poles, fences, pillars, walls) can take leashes: interact with it to tie up
// the animals on the held leashes, or to take a tied leash off again.
internal static class Posts
{
    /// <summary>
    /// Default post patterns, written as the comma-separated list that AttachTo splits the
    /// post-pieces config into.
    /// </summary>
    internal const string DefaultPieces = "*pole*, *fence*, *pillar*, *wall*";
    /// <summary>
    /// Its stable hash is compared with a ZDO's prefab on the server, so that a ZDOID sent by a
    /// client is acted on only if it really is a knot.
    /// </summary>
    internal const string KnotPrefabName = "GC_LeashKnot";

    /// <summary>
    /// Keys that Tie writes on each knot ZDO: the post radius, the serialized leash item, the
    /// leash's maximum durability, an unbreakable flag (0 or 1) and the knot damage factor.
    /// </summary>
    internal static readonly int RadiusHash = "gc_leash_radius".GetStableHashCode();
    internal static readonly int ItemDataHash = "gc_leash_data".GetStableHashCode();
    internal static readonly int MaxHealthHash = "gc_leash_maxdura".GetStableHashCode();
    internal static readonly int UnbreakableHash = "gc_leash_unbreakable".GetStableHashCode();
    internal static readonly int DamageFactorHash = "gc_leash_knotfactor".GetStableHashCode();

    /// <summary>
    /// Set by CreateKnotPrefab. It stays null if the pole prefab could not be cloned, and Tie then
    /// refuses every tie.
    /// </summary>
    internal static GameObject KnotPrefab;

    // Tied animals and the knot position they are held towards.
    internal static readonly Dictionary<Character, Vector3> Pulling = new Dictionary<Character, Vector3>();

    // Leash ids last seen tied to a post, with the time they were seen.
    internal static readonly Dictionary<string, float> SeenTied = new Dictionary<string, float>();

    // Since when the knot of a tied animal has been missing, and when to look again.
    private static readonly Dictionary<Tameable, float> MissingSince = new Dictionary<Tameable, float>();
    /// <summary>
    /// Earliest Time.time at which TickTied may check a missing knot again, so the check runs about
    /// once a second for each animal.
    /// </summary>
    private static readonly Dictionary<Tameable, float> MissingCheck = new Dictionary<Tameable, float>();

    /// <summary>
    /// Each AI's m_randomMoveRange from before Hold shrank it. Unhold restores it. The value is
    /// stored only once, so repeated Hold calls never save the already shrunk range.
    /// </summary>
    private static readonly Dictionary<BaseAI, float> OriginalRange = new Dictionary<BaseAI, float>();
    /// <summary>
    /// Cache of AttachTo's verdict per prefab name, compared without regard to case. RulesChanged
    /// clears it.
    /// </summary>
    private static readonly Dictionary<string, bool> PieceAllowed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Client side: knot id mapped to the time TakeKnot asked the server for it. Entries younger
    /// than 5 s block repeat requests and reserve a hotbar slot. RPC_Give removes the entry.
    /// </summary>
    private static readonly Dictionary<string, float> Requested = new Dictionary<string, float>();
    /// <summary>
    /// Server side: knot ZDOID mapped to the time it was handed out or dropped. Take and drop share
    /// this table, so whichever request arrives first wins. RPC_ServerTake prunes entries older
    /// than 60 s.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Taken = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Knot ids for which the riding player's client has already sent a take request, so that
    /// riding asks only once for each knot.
    /// </summary>
    private static readonly HashSet<string> RideTakes = new HashSet<string>();
    /// <summary>
    /// Reused scratch lists. Cleanup collects dead keys in them first and removes the keys after
    /// enumeration, because a dictionary cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<string> DeadIds = new List<string>();
    private static readonly List<Tameable> DeadTames = new List<Tameable>();
    private static readonly List<Character> DeadAnimals = new List<Character>();
    private static readonly List<BaseAI> DeadAis = new List<BaseAI>();
    /// <summary>
    /// Shared hit buffer for PieceAt. Hits beyond 128 colliders are not returned by the
    /// non-allocating query.
    /// </summary>
    private static readonly Collider[] Overlap = new Collider[128];
    private static List<string> patterns;
    /// <summary>
    /// -1 means the layer mask has not been built yet. PieceAt builds it once, on first use.
    /// </summary>
    private static int pieceMask = -1;

    /// <summary>
    /// Take and drop requests are handled only on the server, which answers the sender through
    /// RpcGive or RpcDropped.
    /// </summary>
    internal const string RpcGive = "GC_LeashGive";
    internal const string RpcServerTake = "GC_LeashServerTake";
    internal const string RpcServerDrop = "GC_LeashServerDrop";
    internal const string RpcDropped = "GC_LeashDropped";

    public static bool IsTied(ZDO zdo)
    {
        // A missing key reads as 0, which counts as not tied.
        return zdo.GetInt(Plugin.TiedHash, 0) == 1;
    }

    public static void RulesChanged()
    {
        // Dropping the parsed patterns and the cache makes the next AttachTo read the config
        // again. LeashPost components that are already attached are not removed here.
        patterns = null;
        PieceAllowed.Clear();
    }

    public static void CreateKnotPrefab()
    {
        // A minimal knot cloned from a wooden pole. Knots are free to build and cost
        // nothing; only the leash inside wears and breaks.
        GameObject knot = PrefabManager.Instance.CreateClonedPrefab(KnotPrefabName, "wood_pole");
        // A null clone means the base prefab was not found. KnotPrefab then stays null and tying
        // is unavailable.
        if (knot == null)
        {
            Plugin.Log.LogWarning("Tierleinen: wood_pole nicht gefunden, Anbinden an Pfosten ist aus.");
            return;
        }

        // Every child object is removed. The loop runs backwards because DestroyImmediate removes
        // each child at once, which shifts the indices of the ones after it.
        for (int i = knot.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(knot.transform.GetChild(i).gameObject);
        }

        // The pole's own colliders are removed, so only the small box added below can be hit.
        foreach (Collider collider in knot.GetComponents<Collider>())
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        // Pieces have to sit in layer "piece", otherwise hovering does not find them.
        knot.layer = LayerMask.NameToLayer("piece");
        BoxCollider box = knot.AddComponent<BoxCollider>();
        box.size = new Vector3(0.32f, 0.14f, 0.32f);

        Piece piece = knot.GetComponent<Piece>();
        piece.m_name = "$gc_leash_knot";
        piece.m_description = "$gc_leash_knot_desc";
        piece.m_resources = Array.Empty<Piece.Requirement>();
        // Cannot be deconstructed, needs no station and gives no comfort.
        piece.m_canBeRemoved = false;
        piece.m_craftingStation = null;
        piece.m_comfort = 0;

        // The state visuals and fragment roots are cleared, since the knot has no child objects
        // left to show them.
        WearNTear wear = knot.GetComponent<WearNTear>();
        wear.m_new = null;
        wear.m_worn = null;
        wear.m_broken = null;
        wear.m_wet = null;
        wear.m_snow = null;
        wear.m_snowWorn = null;
        wear.m_snowBroken = null;
        wear.m_fragmentRoots = null;
        wear.m_autoCreateFragments = false;
        wear.m_noRoofWear = false;
        wear.m_noSupportWear = false;
        wear.m_supports = false;
        wear.m_ashDamageImmune = true;
        // Base health of the prefab only. Tie overwrites s_health on each knot with the leash's
        // own durability.
        wear.m_health = 10f;

        knot.AddComponent<LeashKnot>();

        // Registering the prefab with Jotunn's PrefabManager lets Instantiate in Tie produce a
        // networked object with a valid ZNetView.
        PrefabManager.Instance.AddPrefab(knot);
        KnotPrefab = knot;
    }

    // Every matching piece gets a post component, placed ones as well as new ones.
    public static void AttachTo(Piece piece)
    {
        // Pieces without a network object are skipped.
        if (piece.m_nview == null || piece.m_nview.GetZDO() == null)
        {
            return;
        }

        // Knots are pieces too, but they never act as posts.
        if (piece.GetComponent<LeashKnot>() != null)
        {
            return;
        }

        string prefab = Ranks.PrefabName(piece.gameObject);
        if (!PieceAllowed.TryGetValue(prefab, out bool allowed))
        {
            // The patterns are split once, on commas or semicolons, then trimmed, and empty
            // entries are dropped. For example "*pole*; wall," becomes ["*pole*", "wall"].
            patterns ??= Plugin.PostPieces.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            allowed = patterns.Any(p => Ranks.Matches(p, prefab));

            // A piece that already has its own use or hover function keeps it and
            // takes no leashes.
            if (allowed && (piece.GetComponentInChildren<Interactable>() != null || piece.GetComponentInChildren<Hoverable>() != null))
            {
                allowed = false;
                Plugin.Log.LogInfo($"Tierleinen: {prefab} hat schon eine eigene Benutzen-Funktion, dort kein Anbinden.");
            }

            // The verdict is cached per prefab name. Later pieces of the same prefab skip both the
            // pattern match and the check for Interactable or Hoverable, which is made on the
            // first instance seen.
            PieceAllowed[prefab] = allowed;
        }

        // The check keeps a second LeashPost from being added when AttachTo runs again for the
        // same piece.
        if (allowed && piece.GetComponent<LeashPost>() == null)
        {
            piece.gameObject.AddComponent<LeashPost>();
        }
    }

    public static bool PieceAt(Vector3 anchor)
    {
        // A LeashPost found at the anchor is enough. Otherwise a physics query looks for other
        // pieces.
        if (LeashPost.Find(anchor) != null)
        {
            return true;
        }

        // Any other piece standing right at the anchor counts as well; knots do not.
        if (pieceMask < 0)
        {
            pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        }

        // The sphere (radius 1.5 m, centred 0.5 m above the anchor) only gathers candidate
        // colliders. A piece counts only if its root lies within 0.3 m of the anchor (0.09 is 0.3
        // squared) and it is not a knot.
        int count = Physics.OverlapSphereNonAlloc(anchor + Vector3.up * 0.5f, 1.5f, Overlap, pieceMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Piece nearby = Overlap[i] != null ? Overlap[i].GetComponentInParent<Piece>() : null;
            if (nearby != null && nearby.GetComponent<LeashKnot>() == null && (nearby.transform.position - anchor).sqrMagnitude <= 0.09f)
            {
                return true;
            }
        }

        return false;
    }

    public static List<LeashKnot> KnotsAt(LeashPost post)
    {
        // Only ready knots whose stored Anchor lies within 0.3 m of the post are returned. Knots
        // stacked above the post still keep the post position as their anchor.
        List<LeashKnot> result = new List<LeashKnot>();
        Vector3 position = post.transform.position;
        foreach (LeashKnot knot in LeashKnot.ById.Values)
        {
            if (knot != null && knot.Ready && (knot.Anchor - position).sqrMagnitude <= 0.09f)
            {
                result.Add(knot);
            }
        }

        return result;
    }

    // The tied animal whose leash has this id, if it is loaded.
    public static Tameable AnimalFor(string id)
    {
        // Linear scan over Rope.All that returns the first valid, tied animal whose leash id
        // matches, or null if none is loaded.
        foreach (Tameable tame in Rope.All)
        {
            if (tame == null || tame.m_nview == null || !tame.m_nview.IsValid()
                || !IsTied(tame.m_nview.GetZDO())) continue;

            if (tame.m_nview.GetZDO().GetString(Plugin.LeashIdHash) == id)
            {
                return tame;
            }
        }

        return null;
    }

    public static string HoverText(LeashPost post)
    {
        Player player = Player.m_localPlayer;
        if (!Plugin.On || player == null)
        {
            return "";
        }

        Link heldLink = HeldLink(player);
        // One leash if the hand holds a leash link. Zero if the hand holds something else.
        // Otherwise the count of this player's non-traveling links. This mirrors the choice that
        // Interact makes.
        int heldLeashes = heldLink != null ? 1 : Control.Held(player) != null
            ? 0
            : Links.Active.Count(l => l.Holder == player && !l.Traveling);
        List<LeashKnot> knots = KnotsAt(post);
        // An empty string means there is nothing to offer, so no hover text is shown.
        if (heldLeashes == 0 && knots.Count == 0)
        {
            return "";
        }

        string text = post.GetHoverName();
        if (knots.Count > 0)
        {
            text += "\n" + Shared.GcLoc.Get("gcls_post_list", string.Join(", ", knots.Select(k => k.AnimalName())));
        }

        // Prompts in the same order of priority as Interact: tie the leash in hand, tie all
        // leashes, untie the single knot, or choose among several knots.
        if (heldLink != null)
        {
            text += "\n" + Localization.instance.Localize(Shared.GcLoc.Get("gcls_post_tie_one", heldLink.Tame ? heldLink.Tame.GetHoverName() : ""));
        }
        else if (heldLeashes > 0)
        {
            text += "\n" + Localization.instance.Localize(Shared.GcLoc.Get("gcls_post_tie", heldLeashes));
        }
        else if (knots.Count == 1)
        {
            text += "\n" + Localization.instance.Localize(Shared.GcLoc.Get("gcls_hover_untie"));
        }
        else
        {
            text += "\n" + Localization.instance.Localize(Shared.GcLoc.Get("gcls_post_choose", knots.Count));
        }

        return text;
    }

    // The leash this player holds in hand right now, if it is not traveling.
    private static Link HeldLink(Player player)
    {
        if (Control.Held(player) is not { } held) return null;
        Link link = Links.ForItem(held);
        // A leash in hand counts only if its link belongs to this player and is not traveling.
        return link != null && link.Holder == player && !link.Traveling ? link : null;
    }

    public static bool Interact(Player player, LeashPost post)
    {
        // Returning false tells the caller that the interaction was not handled.
        if (!Plugin.On)
        {
            return false;
        }

        // The leash in hand decides: only that one is tied.
        if (HeldLink(player) is { } held)
        {
            string animal = held.Tame ? held.Tame.GetHoverName() : "";
            if (Tie(held, post))
            {
                player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_tied", animal));
            }

            return true;
        }

        // With nothing in hand, every leash of this player is tied here.
        List<Link> links = Control.Held(player) is null
            ? Links.Active.Where(l => l.Holder == player && !l.Traveling).ToList()
            : new List<Link>();
        if (links.Count > 0)
        {
            List<string> tied = new List<string>();
            foreach (Link link in links)
            {
                string animal = link.Tame ? link.Tame.GetHoverName() : "";
                if (Tie(link, post))
                {
                    tied.Add(animal);
                }
            }

            // If no leash could be tied, for example because every animal is too far, the code
            // falls through to taking a knot off.
            if (tied.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_tied", string.Join(", ", tied)));
                return true;
            }
        }

        List<LeashKnot> knots = KnotsAt(post);
        if (knots.Count == 0)
        {
            return false;
        }

        if (knots.Count == 1)
        {
            return TakeKnot(player, knots[0]);
        }

        // Several knots here: a menu lets the player pick one.
        LeashMenu.Open(post);
        return true;
    }

    // Ties a held leash to a post: a knot carrying the leash item is placed at the
    // post, the animal is held there and the leash leaves the inventory.
    private static bool Tie(Link link, LeashPost post)
    {
        Vector3 anchor = post.transform.position;
        if (KnotPrefab == null || link.Traveling || link.Animal == null || link.Tame == null
            || link.View == null || !link.View.IsValid()
            || !PrivateArea.CheckAccess(anchor))
        {
            return false;
        }

        // setLength is stored on the animal. maximum is the tier's length at this quality, scaled
        // by LengthRatio, and it limits how far away the animal may be.
        float setLength = Plugin.SetLength(link.Tier, link.Item, link.Item.m_quality);
        float maximum = Plugin.MaxLength(link.Tier, link.Item.m_quality)
            * Plugin.LengthRatio(link.Tier, link.Item, link.Item.m_quality);
        // The first 1.5 m of height difference is free. For a knot at y = 10 and an animal at y =
        // 5 the gap is 5 − 1.5 = 3.5, which is over 2.5, so the tie is refused. Height differences
        // up to 4 m pass.
        float verticalGap = Mathf.Abs(post.Knot.y - link.Animal.transform.position.y) - 1.5f;
        if (Links.Span(post.Knot, link.Animal) > maximum || verticalGap > 2.5f)
        {
            link.Holder.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_tie_far", link.Tame.GetHoverName(), maximum.ToString("0.#")));
            return false;
        }

        // The leash must still be in one of the holder's inventories, since it is removed from
        // there at the end.
        Inventory inventory = LeashBar.InventoryWith(link.Holder, link.Item);
        if (inventory == null)
        {
            return false;
        }

        // Knots at one post stack upwards; the lowest free level is taken first.
        List<LeashKnot> here = KnotsAt(post);
        // Knot levels are 0.13 m apart, with at most 12 of them. A level is taken if a knot sits
        // within 0.06 m of its height. With knots at +0 and +0.13, slot becomes 2 and the new knot
        // goes to +0.26. If all 12 levels are taken, the knot goes to +1.56.
        int slot = 0;
        while (slot < 12 && here.Any(k => Mathf.Abs(k.transform.position.y - (post.Knot.y + 0.13f * slot)) < 0.06f))
        {
            slot++;
        }

        Vector3 at = post.Knot + Vector3.up * (0.13f * slot);
        // The leash is serialized before anything is spawned, so the knot carries the item exactly
        // as it was.
        byte[] saved = SaveItem(link.Item);
        GameObject spawned = UnityEngine.Object.Instantiate(KnotPrefab, at, Quaternion.identity);
        ZNetView spawnedView = spawned.GetComponent<ZNetView>();
        // Without a valid network view the spawned object is only a local object, so it is
        // destroyed with Object.Destroy.
        if (spawnedView == null || !spawnedView.IsValid())
        {
            UnityEngine.Object.Destroy(spawned);
            return false;
        }

        ZDO tiedZdo = null;
        try
        {
            ZDO knot = spawnedView.GetZDO();
            knot.Set(Plugin.LeashIdHash, link.ItemId);
            knot.Set(Plugin.TierHash, link.Tier.Level);
            knot.Set(Plugin.PostHash, anchor);
            knot.Set(RadiusHash, post.Radius);
            knot.Set(ItemDataHash, saved);
            knot.Set(MaxHealthHash, link.Item.GetMaxDurability());
            knot.Set(UnbreakableHash, link.Bond.Unbreakable ? 1 : 0);
            knot.Set(DamageFactorHash, Plugin.KnotDamageFactor(link.Tier, link.Item, link.Item.m_quality));
            // The knot's health is the leash's durability, clamped to at least 0.01, so a fully
            // worn leash still gives the knot positive health.
            knot.Set(ZDOVars.s_health, Mathf.Clamp(link.Item.m_durability, 0.01f, link.Item.GetMaxDurability()));
            Piece placed = spawned.GetComponent<Piece>();
            if (placed != null)
            {
                placed.m_creator = link.Holder.GetPlayerID();
                knot.Set(ZDOVars.s_creator, placed.m_creator);
            }

            spawned.GetComponent<LeashKnot>()?.Setup();

            // The animal's ZDO is written below, so this client claims ownership of it first.
            if (!link.View.IsOwner())
            {
                link.View.ClaimOwnership();
            }

            ZDO zdo = link.View.GetZDO();
            tiedZdo = zdo;
            // The animal is marked tied to this leash id and post. The holder is cleared and its
            // follow target is emptied.
            zdo.Set(Plugin.TiedHash, 1);
            zdo.Set(Plugin.LeashIdHash, link.ItemId);
            zdo.Set(Plugin.PostHash, anchor);
            zdo.Set(Plugin.TierHash, link.Tier.Level);
            zdo.Set(Plugin.HolderHash, 0L);
            zdo.Set(ZDOVars.s_follow, "");
            Links.WriteLengths(zdo, setLength, maximum);
            Links.WriteBonus(zdo, Plugin.LeashBonus(link.Tier, link.Item.m_quality));
            Bonds.ClearLight(link.View);

            // The leash is unequipped before it is removed from the inventory.
            if (link.Holder.IsItemEquiped(link.Item))
            {
                link.Holder.UnequipItem(link.Item, false);
            }

            // Removing the item comes last, so if any earlier step throws, the catch leaves the
            // leash in hand.
            inventory.RemoveItem(link.Item);
        }
        catch (Exception e)
        {
            // Rollback: the knot is destroyed through ZNetScene, which also removes its ZDO, and
            // the tied flags are undone if the animal's ZDO was already written.
            Plugin.Log.LogWarning($"Tierleinen: Anbinden abgebrochen, die Leine bleibt in der Hand: {e}");
            ZNetScene.instance.Destroy(spawned);
            if (tiedZdo != null)
            {
                tiedZdo.Set(Plugin.TiedHash, 0);
                tiedZdo.Set(Plugin.LeashIdHash, "");
            }

            return false;
        }

        // Only after success does the link end. The animal is held at the post and recorded in
        // SeenTied.
        Links.Forget(link);
        Hold(link.Tame, anchor);
        SeenTied[link.ItemId] = Time.time;
        return true;
    }

    public static bool Take(Player player, Tameable tame)
    {
        ZNetView view = tame.m_nview;
        if (view == null || !view.IsValid() || !IsTied(view.GetZDO()))
        {
            return false;
        }

        string id = view.GetZDO().GetString(Plugin.LeashIdHash);
        // The animal's leash id is used to look up its knot. If the knot is not loaded or not
        // ready, the animal is freed only when the area within 4 m around the stored post is
        // loaded. Otherwise the knot may just not have streamed in yet.
        if (!LeashKnot.ById.TryGetValue(id, out LeashKnot knot) || knot == null || !knot.Ready)
        {
            // The knot is gone although the area around the post is loaded: the animal is free.
            if (Loaded(view.GetZDO().GetVec3(Plugin.PostHash, tame.transform.position), 4f))
            {
                FreeAnimal(id);
                player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_knot_gone_free", tame.GetHoverName()));
                return true;
            }

            player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_knot_missing"));
            return false;
        }

        return TakeKnot(player, knot);
    }

    public static void RegisterRpcs()
    {
        // Request state is reset for each session. If no routed RPC instance exists yet, the
        // handlers are not registered.
        Requested.Clear();
        Taken.Clear();
        RideTakes.Clear();
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        ZRoutedRpc.instance.Register<ZDOID>(RpcServerTake, RPC_ServerTake);
        ZRoutedRpc.instance.Register<ZPackage>(RpcGive, RPC_Give);
        ZRoutedRpc.instance.Register<ZPackage>(RpcServerDrop, RPC_ServerDrop);
        ZRoutedRpc.instance.Register<ZPackage>(RpcDropped, RPC_Dropped);
    }

    // Asks the server to drop the leash of a knot at its place, optionally destroying
    // the knot. The server answers only the first request per knot (Taken).
    internal static void RequestDrop(LeashKnot knot, float durability, string messageKey, bool destroy)
    {
        if (knot.View == null || !knot.View.IsValid() || ZRoutedRpc.instance == null) return;

        ZDO zdo = knot.View.GetZDO();
        ZPackage request = new();
        // The package layout is read back in the same order by RPC_Dropped. The server passes it
        // through unchanged, so the client needs no stored state.
        request.Write(zdo.m_uid);
        request.Write(destroy);
        request.Write(knot.Id);
        request.Write(zdo.GetInt(Plugin.TierHash));
        request.Write(durability);
        request.Write(knot.transform.position);
        request.Write(zdo.GetByteArray(ItemDataHash) ?? Array.Empty<byte>());
        request.Write(messageKey);
        request.Write(AnimalFor(knot.Id)?.GetHoverName() ?? "");
        ZRoutedRpc.instance.InvokeRoutedRPC(Posts.RpcServerDrop, request);
    }

    // Server side: the drop happens at most once per knot (Taken), whoever asked.
    private static void RPC_ServerDrop(long sender, ZPackage request)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        ZDOID knotId = request.ReadZDOID();
        bool destroy = request.ReadBool();

        // The first request for a knot, whether take or drop, marks the knot in Taken. Only that
        // request may destroy the knot.
        bool first = !Taken.ContainsKey(knotId);
        if (first)
        {
            Taken[knotId] = Time.time;
            // The knot is destroyed only if the caller asked for it and the ZDO really is a knot.
            // The server takes ownership before DestroyZDO.
            ZDO knot = destroy ? ZDOMan.instance.GetZDO(knotId) : null;
            if (knot != null && knot.GetPrefab() == KnotPrefabName.GetStableHashCode())
            {
                knot.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(knot);
            }
        }

        ZPackage reply = new();
        reply.Write(first);
        // The whole request package is written back inside the reply, together with the
        // first-request flag.
        reply.Write(request);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDropped, reply);
    }

    private static void RPC_Dropped(long sender, ZPackage reply)
    {
        bool unanswered = reply.ReadBool();
        ZPackage request = reply.ReadPackage();
        // Only the client whose request came first drops the leash. A later duplicate request does
        // nothing.
        if (!unanswered)
        {
            return;
        }

        request.ReadZDOID();
        request.ReadBool();
        string id = request.ReadString();
        int tierLevel = request.ReadInt();
        float durability = request.ReadSingle();
        Vector3 position = request.ReadVector3();
        byte[] saved = request.ReadByteArray();
        string message = request.ReadString();
        string animal = request.ReadString();

        Tier tier = Plugin.TierAt(tierLevel);
        // The saved item is used if it can be read. Otherwise a fresh leash is built from the tier
        // prefab. If neither works, no item drops but the animal is still freed.
        ItemDrop.ItemData leash = LoadItem(saved) ?? (tier?.Prefab != null ? MakeLeash(tier, durability, id) : null);
        if (leash != null)
        {
            leash.m_durability = Mathf.Clamp(durability, 0, leash.GetMaxDurability());
            leash.m_customData["gc_leash_id"] = id;
            ItemDrop.DropItem(leash, 1, position + Vector3.up * 0.3f, Quaternion.identity);
        }

        FreeAnimal(id);
        Player player = Player.m_localPlayer;
        // The message is shown only to a local player within 30 m of the knot.
        if (player != null && Vector3.Distance(player.transform.position, position) < 30f)
        {
            Shared.Gc.TopLeft(Shared.GcLoc.Get(message, animal));
        }
    }

    // Takes a tied leash off its post: the server removes the knot and sends the
    // leash back into a free hotbar slot. Without a free slot the knot stays tied.
    public static bool TakeKnot(Player player, LeashKnot knot)
    {
        // Posts inside a private area the player cannot access are refused, as are knots that are
        // not ready or already released.
        if (!knot.Ready || knot.Released || knot.View == null || !knot.View.IsValid()
            || !PrivateArea.CheckAccess(knot.transform.position))
        {
            return false;
        }

        // A second request for the same knot within 5 s is ignored while the first one waits for
        // its answer.
        if (Requested.TryGetValue(knot.Id, out float asked) && Time.time - asked < 5f)
        {
            return false;
        }

        // Requests still waiting for their answer each claim one free slot.
        int asks = Requested.Values.Count(t => Time.time - t < 5f);
        if (LeashBar.FreePlaces(player) <= asks)
        {
            player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_no_hotbar"));
            return false;
        }

        Requested[knot.Id] = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcServerTake, knot.View.GetZDO().m_uid);
        return true;
    }

    // Free slots in the first row of the inventory, the hotbar.
    internal static int FreeHotbarSlots(Inventory inventory)
    {
        // Counts only the first row, at most 8 columns wide, and counts empty cells in it.
        int width = Math.Min(8, inventory.GetWidth());
        int free = 0;
        for (int slot = 0; slot < width; slot++)
        {
            if (inventory.GetItemAt(slot, 0) == null)
            {
                free++;
            }
        }

        return free;
    }

    private static void RPC_ServerTake(long sender, ZDOID knotId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        // Entries older than 60 s are pruned here, on each take request.
        foreach (ZDOID old in Taken.Where(e => Time.time - e.Value > 60).Select(e => e.Key).ToList())
        {
            Taken.Remove(old);
        }

        ZDO knot = ZDOMan.instance.GetZDO(knotId);
        if (knot != null && knot.GetPrefab() != KnotPrefabName.GetStableHashCode())
        {
            knot = null;
        }

        string id = knot != null ? knot.GetString(Plugin.LeashIdHash) : "";
        ZPackage reply = new();
        // A refusal carries durability −1, which RPC_Give reads as "knot busy or gone". The tier
        // is written as 0 and the position as zero.
        if (knot == null || id.Length == 0 || Taken.ContainsKey(knotId))
        {
            reply.Write(id);
            reply.Write(0);
            reply.Write(-1f);
            reply.Write(Vector3.zero);
            reply.Write(Array.Empty<byte>());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGive, reply);
            return;
        }

        // The knot is marked as taken before it is destroyed, so later take or drop requests for
        // it are refused.
        Taken[knotId] = Time.time;
        int tier = knot.GetInt(Plugin.TierHash);
        // If the knot has no health value, the tier's maximum durability is used, or 1 if the tier
        // is unknown.
        float durability = knot.GetFloat(ZDOVars.s_health, Plugin.TierAt(tier) is { } found ? Plugin.MaxDurability(found) : 1);
        Vector3 position = knot.GetPosition();
        byte[] saved = knot.GetByteArray(ItemDataHash) ?? Array.Empty<byte>();

        knot.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(knot);

        reply.Write(id);
        reply.Write(tier);
        reply.Write(durability);
        reply.Write(position);
        reply.Write(saved);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGive, reply);
    }

    private static void RPC_Give(long sender, ZPackage reply)
    {
        string id = reply.ReadString();
        int tierLevel = reply.ReadInt();
        float durability = reply.ReadSingle();
        Vector3 position = reply.ReadVector3();
        byte[] saved = reply.ReadByteArray();

        // The answer ends the pending request, so TakeKnot may ask for this knot again.
        Requested.Remove(id);
        // RideTakes is cleared only on success. After a refusal the id stays there, so RiderTakes
        // does not ask again until the rider leaves.
        if (durability >= 0)
        {
            RideTakes.Remove(id);
        }

        Player player = Player.m_localPlayer;
        Tier tier = Plugin.TierAt(tierLevel);
        // A negative durability means the knot was already taken or is gone.
        if (durability < 0)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_knot_busy"));
            }

            return;
        }

        ItemDrop.ItemData leash = LoadItem(saved)
                                  ?? ((tier?.Prefab) != null ? MakeLeash(tier, durability, id) : null);
        if (leash == null)
        {
            Plugin.Log.LogWarning($"Tierleinen: Leine {id} (Stufe {tierLevel}) vom Server ließ sich nicht wiederherstellen.");
            return;
        }

        // Durability is clamped to the item's own maximum, and the leash id is written into its
        // custom data.
        leash.m_durability = Mathf.Clamp(durability, 0, leash.GetMaxDurability());
        leash.m_customData["gc_leash_id"] = id;
        // The player may have vanished while we were asking.
        if (player == null)
        {
            ItemDrop.DropItem(leash, 1, position + Vector3.up * 0.5f, Quaternion.identity);
            return;
        }

        Inventory inventory = player.GetInventory();
        // LeashBar.Place may fail if the hotbar filled up after TakeKnot checked it.
        if (!LeashBar.Place(player, leash))
        {
            // The hotbar filled up meanwhile: the leash goes into the inventory or to
            // the ground, and the animal is free.
            if (!inventory.AddItem(leash))
            {
                ItemDrop.DropItem(leash, 1, player.transform.position + player.transform.forward * 0.6f + Vector3.up, Quaternion.identity);
            }

            FreeAnimal(id);
            player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_no_hotbar_free"));
            return;
        }

        // The animal tied with this leash goes back onto it.
        Tameable animal = AnimalFor(id);
        // If the animal is not loaded, or if it is loaded but the tier is unknown, it stays untied
        // and the player only gets the leash back.
        if (animal == null || tier == null)
        {
            if (animal != null)
            {
                FreeAnimal(id);
            }

            player.Message(MessageHud.MessageType.Center, Shared.GcLoc.Get("gcls_took_leash"));
            return;
        }

        ZNetView view = animal.m_nview;
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }

        // The tied flag is cleared and the pull stopped before Links.Attach puts the animal back
        // on the leash.
        view.GetZDO().Set(Plugin.TiedHash, 0);
        Unhold(animal);
        if (animal.m_character != null)
        {
            Pulling.Remove(animal.m_character);
        }

        Link link = Links.Attach(player, animal, leash, tier, null, true);
        player.Message(MessageHud.MessageType.Center, link != null ? Shared.GcLoc.Get("gcls_untied", animal.GetHoverName()) : Shared.GcLoc.Get("gcls_took_leash"));
    }

    // The whole leash item is stored in the knot, so it comes back exactly as it was tied.
    internal static byte[] SaveItem(ItemDrop.ItemData item)
    {
        // A 1×1 inventory is used as the carrier, so the game's own inventory serialization stores
        // every item field. The clone is moved to cell 0,0 and unequipped first, so the original
        // item is not changed.
        Inventory carrier = new("gc_leash", null, 1, 1);
        ItemDrop.ItemData copy = item.Clone();
        copy.m_gridPos = Vector2i.zero;
        copy.m_equipped = false;
        carrier.m_inventory.Add(copy);

        ZPackage package = new();
        carrier.Save(package);
        return package.GetArray();
    }

    internal static ItemDrop.ItemData LoadItem(byte[] data)
    {
        // Null or empty data returns null, and callers then fall back to MakeLeash.
        if (data == null || data.Length == 0)
        {
            return null;
        }

        try
        {
            Inventory carrier = new("gc_leash", null, 1, 1);
            carrier.Load(new ZPackage(data));
            List<ItemDrop.ItemData> items = carrier.GetAllItems();
            return items.Count > 0 ? items[0] : null;
        }
        catch (Exception e)
        {
            // Unreadable data also returns null, so the caller builds a new leash instead.
            Plugin.Log.LogWarning($"Tierleinen: gespeicherte Leine nicht lesbar ({e.Message}), sie wird neu erzeugt.");
            return null;
        }
    }

    // True while the area around a position and the corners of a square around it are loaded.
    internal static bool Loaded(Vector3 center, float radius)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return false;
        }

        // Five probe points: the center and the four corners at ±radius on x and z. With radius 4
        // the corners lie at (±4, ±4). Every point must be inside the active area and ready.
        Vector3[] probe =
        {
            Vector3.zero,
            new(radius, 0, radius), new(-radius, 0, radius), new(radius, 0, -radius), new(-radius, 0, -radius)
        };
        foreach (Vector3 offset in probe)
        {
            Vector3 point = center + offset;
            if (scene.OutsideActiveArea(point) || !scene.IsAreaReady(point))
            {
                return false;
            }
        }

        return true;
    }

    // An object the server still owns is taken over by a client whose player is near it.
    internal static void ClaimFromServer(ZNetView view)
    {
        ZNet net = ZNet.instance;
        Player local = Player.m_localPlayer;
        // Only a client, not the server, takes an object over, and only if it does not already own
        // it.
        if (view.IsOwner() || net == null || net.IsServer() || local == null)
        {
            return;
        }

        ZNetPeer server = net.GetServerPeer();
        // Ownership is taken only if the server peer still owns the ZDO and the local player is
        // within 30 m of the object.
        if (server != null && view.GetZDO().GetOwner() == server.m_uid
            && Vector3.Distance(local.transform.position, view.transform.position) < 30f)
        {
            view.ClaimOwnership();
        }
    }

    internal static ItemDrop.ItemData MakeLeash(Tier tier, float durability, string id)
    {
        // The leash is a single item cloned from the tier prefab's item data, with durability
        // clamped to the tier's maximum.
        ItemDrop.ItemData leash = tier.Prefab.m_itemData.Clone();
        leash.m_dropPrefab = tier.Prefab.gameObject;
        leash.m_stack = 1;
        leash.m_durability = Mathf.Clamp(durability, 0, Plugin.MaxDurability(tier));
        // An empty id is not written into the custom data.
        if (id.Length > 0)
        {
            leash.m_customData["gc_leash_id"] = id;
        }

        return leash;
    }

    public static void FreeAnimal(string id)
    {
        Tameable tame = AnimalFor(id);
        if (tame == null)
        {
            return;
        }

        ZNetView view = tame.m_nview;
        // The animal's ZDO is changed below, so this client claims ownership first.
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }

        view.GetZDO().Set(Plugin.TiedHash, 0);
        Links.ClearLengths(view.GetZDO());
        Unhold(tame);
        if (tame.m_character != null)
        {
            Pulling.Remove(tame.m_character);
        }

        tame.GetComponent<BaseAI>()?.SetPatrolPoint();
    }

    // Keeps the animal around its post.
    private static void Hold(Tameable tame, Vector3 anchor)
    {
        BaseAI ai = tame.GetComponent<BaseAI>();
        if (ai == null)
        {
            return;
        }

        // Any follow target is cleared, both on the AI and in the ZDO, so the animal stays at the
        // post instead of following someone.
        if (ai is MonsterAI monster && monster.GetFollowTarget() != null)
        {
            monster.SetFollowTarget(null);
        }

        ZDO zdo = tame.m_nview != null && tame.m_nview.IsValid() ? tame.m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetString(ZDOVars.s_follow).Length > 0)
        {
            zdo.Set(ZDOVars.s_follow, "");
        }

        // The patrol point is reset only if it is unset or more than 0.5 m from the anchor (0.25
        // is 0.5 squared), so repeated calls each tick leave a close point alone.
        if (!ai.GetPatrolPoint(out Vector3 point) || (point - anchor).sqrMagnitude > 0.25f)
        {
            ai.SetPatrolPoint(anchor);
        }

        if (!OriginalRange.ContainsKey(ai))
        {
            OriginalRange[ai] = ai.m_randomMoveRange;
        }

        // Wandering range is the smaller of the saved original range and the stored minimum rope
        // length. If the ZDO is not available, 2 m is used as the rope length.
        ai.m_randomMoveRange = Mathf.Min(OriginalRange[ai], zdo != null ? TiedLengths(zdo).minimum : 2f);
    }

    // The rope lengths stored on a tied animal; without them, those of its tier.
    internal static (float minimum, float maximum) TiedLengths(ZDO zdo)
    {
        float minimum = zdo.GetFloat(Plugin.MinLengthHash, 0);
        float maximum = zdo.GetFloat(Plugin.MaxLengthHash, 0);
        // If either stored length is missing or not positive, both lengths come from the animal's
        // tier at quality 1, or from the first tier if the tier level is unknown.
        if (minimum <= 0 || maximum <= 0)
        {
            Tier tier = Plugin.TierAt(zdo.GetInt(Plugin.TierHash, 0));
            minimum = tier != null ? Plugin.MinLength(tier, 1) : Plugin.Tiers[0].MinLength;
            maximum = tier != null ? Plugin.MaxLength(tier, 1) : Plugin.Tiers[0].MaxLength;
        }

        return (minimum, maximum);
    }

    private static void Unhold(Tameable tame)
    {
        BaseAI ai = tame != null ? tame.GetComponent<BaseAI>() : null;
        if (ai != null && OriginalRange.TryGetValue(ai, out float range))
        {
            ai.m_randomMoveRange = range;
            OriginalRange.Remove(ai);
        }
    }

    public static void NotTied(Tameable tame)
    {
        // The count checks skip the lookups when no animal is held or pulled at all.
        if (OriginalRange.Count > 0)
        {
            Unhold(tame);
        }

        if (Pulling.Count > 0 && tame.m_character != null)
        {
            Pulling.Remove(tame.m_character);
        }

        MissingSince.Remove(tame);
        MissingCheck.Remove(tame);
    }

    // A tied animal: the rope to its knot is drawn and the owner holds it at the post.
    public static void TickTied(Tameable tame, ZNetView view, ZDO zdo)
    {
        Character character = tame.m_character;
        string id = zdo.GetString(Plugin.LeashIdHash);
        Vector3 post = zdo.GetVec3(Plugin.PostHash, tame.transform.position);
        // Each tick refreshes SeenTied for this leash id. Cleanup drops ids that have not been
        // refreshed for 60 s.
        SeenTied[id] = Time.time;
        // A knot counts only if it is registered under this leash id, still exists and is ready.
        LeashKnot knot = LeashKnot.ById.TryGetValue(id, out LeashKnot found) && found != null && found.Ready ? found : null;

        if (character == null)
        {
            Rope.Hide(tame);
            return;
        }

        // Without a loaded knot the rope goes to just above the stored post position.
        Rope.DrawTo(tame, knot != null ? knot.transform.position : post + Vector3.up, character, Plugin.TierAt(zdo.GetInt(Plugin.TierHash)));

        // A client near the animal may take it over from the server, so that a player's client
        // runs the holding logic below.
        ClaimFromServer(view);

        // Only the client that owns the animal acts below.
        if (!view.IsOwner())
        {
            Pulling.Remove(character);
            return;
        }

        if (knot == null)
        {
            Pulling.Remove(character);

            // The check for a missing knot runs at most once a second for each animal.
            if (MissingCheck.TryGetValue(tame, out float nextCheck) && Time.time < nextCheck)
            {
                return;
            }

            MissingCheck[tame] = Time.time + 1f;

            // Only once the area around the post is loaded and the knot stays missing
            // for a while is the animal freed; otherwise streaming would free it.
            if (Loaded(post, 4))
            {
                if (!MissingSince.TryGetValue(tame, out float since))
                {
                    MissingSince[tame] = Time.time;
                    return;
                }

                if (Time.time - since > 20f)
                {
                    MissingSince.Remove(tame);
                    FreeAnimal(id);
                }
            }

            return;
        }

        MissingSince.Remove(tame);

        // A player riding a tied animal takes its leash off the post.
        if (RiderTakes(zdo, knot))
        {
            Pulling.Remove(character);
            return;
        }

        // The animal is held at the post, and the knot position is recorded as the point it is
        // pulled towards.
        Hold(tame, post);
        Pulling[character] = knot.transform.position;
    }

    // The rider's client asks once per knot to take the leash off while riding;
    // true while that request is waiting for its answer.
    private static bool RiderTakes(ZDO zdo, LeashKnot knot)
    {
        Player local = Player.m_localPlayer;
        long user = zdo.GetLong(ZDOVars.s_user);
        // If the animal is not ridden by the local player, the ride request state for this knot is
        // forgotten.
        if (local == null || user == 0 || user != local.GetPlayerID())
        {
            RideTakes.Remove(knot.Id);
            return false;
        }

        // HashSet.Add returns true only the first time, so a rider sends at most one take request
        // per knot.
        if (RideTakes.Add(knot.Id))
        {
            TakeKnot(local, knot);
        }

        // While the request waits, the caller stops holding and pulling the animal.
        return Requested.TryGetValue(knot.Id, out float asked) && Time.time - asked < 5;
    }

    public static void Cleanup()
    {
        if (MissingSince.Count > 0)
        {
            DeadTames.Clear();
            foreach (Tameable tame in MissingSince.Keys)
            {
                // Destroyed Unity objects compare equal to null but remain as dictionary keys, so
                // they are collected here and removed.
                if (tame == null)
                {
                    DeadTames.Add(tame);
                }
            }

            foreach (Tameable dead in DeadTames)
            {
                MissingSince.Remove(dead);
                MissingCheck.Remove(dead);
            }
        }

        if (Pulling.Count > 0)
        {
            DeadAnimals.Clear();
            foreach (Character character in Pulling.Keys)
            {
                if (character == null)
                {
                    DeadAnimals.Add(character);
                }
            }

            foreach (Character dead in DeadAnimals)
            {
                Pulling.Remove(dead);
            }
        }

        if (OriginalRange.Count > 0)
        {
            DeadAis.Clear();
            foreach (BaseAI ai in OriginalRange.Keys)
            {
                if (ai == null)
                {
                    DeadAis.Add(ai);
                }
            }

            foreach (BaseAI dead in DeadAis)
            {
                OriginalRange.Remove(dead);
            }
        }

        // SeenTied is pruned at most every 30 s. Each pass drops ids not seen for more than 60 s.
        if (SeenTied.Count > 0 && Time.time >= nextSeenCleanup)
        {
            nextSeenCleanup = Time.time + 30;
            DeadIds.Clear();
            foreach (KeyValuePair<string, float> seen in SeenTied)
            {
                if (Time.time - seen.Value > 60)
                {
                    DeadIds.Add(seen.Key);
                }
            }

            foreach (string id in DeadIds)
            {
                SeenTied.Remove(id);
            }
        }
    }

    /// <summary>
    /// Time.time at which SeenTied may next be pruned. It starts at 0, so the first call prunes at
    /// once.
    /// </summary>
    private static float nextSeenCleanup;
}
