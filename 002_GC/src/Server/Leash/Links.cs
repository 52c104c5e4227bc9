/*
 * Tracks the live leash links between players and tame animals, creates one when a held leash item
 * is used on a tame, and ends them when a check fails. A lead is recorded on the animal's ZDO as
 * the holder's user id, tier, lead lengths and bonus, which Detach, ClearKeys and ClearLengths
 * zero again. Tick walks Active every frame. Each link passes through a chain of checks: holder
 * and animal alive, holder key unchanged, item still found and allowed, and distance within range.
 * A strained line then wears the item, and the shared Dragging flag is set. BeginTravel marks a
 * holder's links before a portal jump, and UpdateTravel sets the animals down in a row in front of
 * the holder.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GC.Shared;

namespace GC.Server.Leash
{
    internal static class Links
    {
        /// <summary>
        /// Every link known to this client. Lookups scan it front to back and return the first
        /// match. Use detaches a tame's existing link before attaching, so a tame only appears once
        /// through that path.
        /// </summary>
        public static readonly List<Link> Active = new List<Link>();

        /// <summary>True while the local holder is actively leading an animal that strains
        /// against its line.</summary>
        public static bool Dragging;
        public const float DragSpeedFactor = 0.5f;
        /// <summary>
        /// Span ignores up to this much vertical gap, so an animal on a slope or step is not
        /// counted as farther away.
        /// </summary>
        internal const float HeightSlack = 1.5f;

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// <summary>The hotbar is the bottom row of eight inventory cells (y = 0, x = 0..7).</summary>
        public static bool InHotbar(ItemDrop.ItemData item)
        {
            // Example: grid position (3,0) is in the hotbar, while (8,0) and (2,1) are not.
            return item.m_gridPos.y == 0 && item.m_gridPos.x < 8;
        }

        /// <summary>
        /// Compares by reference and returns null when no link has this tame.
        /// </summary>
        public static Link ForTame(Tameable tame)
        {
            foreach (var l in Active) if (l.Tame == tame) return l;
            return null;
        }

        public static Link ForAnimal(Character animal)
        {
            foreach (var l in Active) if (l.Animal == animal) return l;
            return null;
        }

        private static Link ForItemId(string id)
        {
            foreach (var l in Active) if (l.ItemId == id) return l;
            return null;
        }

        /// <summary>The persisted owner identity of a player - the leash keeps the owner's
        /// ZDOID user id as its key.</summary>
        public static long Session(Player player)
        {
            // 0 stands for "no holder" in the ZDO keys, and FindBySession maps 0 back to null.
            return player != null ? player.GetZDOID().UserID : 0;
        }

        public static Player FindBySession(long session)
        {
            if (session == 0) return null;
            // The first player whose ZDOID user id matches wins.
            foreach (var p in Player.GetAllPlayers()) if (p != null && p.GetZDOID().UserID == session) return p;
            return null;
        }

        /// <summary>The player recorded as holding the leash on this ZDO, or null.</summary>
        public static Player HolderOf(ZDO zdo)
        {
            // The key defaults to 0, so a ZDO that was never leashed yields null.
            return FindBySession(zdo.GetLong(Plugin.HolderHash, 0L));
        }

        /// <summary>How far the animal's body reaches past its centre.</summary>
        public static float Reach(Character animal)
        {
            // Radius minus 0.5, floored at zero: radius 0.4 gives 0 and radius 2 gives 1.5.
            return Mathf.Max(0f, animal.GetRadius() - 0.5f);
        }

        /// <summary>Distance from a point to the animal's body; a little height difference is
        /// not counted.</summary>
        public static float Span(Vector3 from, Character animal)
        {
            var d = from - animal.transform.position;
            float dy = Mathf.Max(0f, Mathf.Abs(d.y) - HeightSlack);
            // Example: offset x=3, z=0, y=2 and radius 1 give dy=0.5, sqrt(9.25)=3.04, minus reach
            // 0.5 = 2.54. The result goes negative when the point lies inside the body's reach.
            return Mathf.Sqrt(d.x * d.x + d.z * d.z + dy * dy) - Reach(animal);
        }

        // ---------------------------------------------------------------
        // Attaching
        // ---------------------------------------------------------------

        private static string EnsureId(ItemDrop.ItemData item)
        {
            // The id lives in the item's custom data, so it follows the item across slots and
            // re-packs. An empty stored value counts as missing and is replaced by a 32-hex-digit
            // GUID.
            if (!item.m_customData.TryGetValue("gc_leash_id", out var id) || id.Length == 0)
            {
                id = Guid.NewGuid().ToString("N");
                item.m_customData["gc_leash_id"] = id;
            }
            return id;
        }

        /// <summary>Finds an inventory item by its leash ID (used after inventory re-packs).</summary>
        private static ItemDrop.ItemData FindItem(Inventory inventory, string id)
        {
            // Items without custom data are skipped, and the first item carrying the id is
            // returned.
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_customData != null && item.m_customData.TryGetValue("gc_leash_id", out var v) && v == id)
                    return item;
            }
            return null;
        }

        /// <summary>The link made by this item.</summary>
        public static Link ForItem(ItemDrop.ItemData item)
        {
            // An item without an id has no link, so Active is not scanned for it.
            if (item.m_customData != null && item.m_customData.TryGetValue("gc_leash_id", out var id) && id.Length > 0)
                return ForItemId(id);
            return null;
        }

        /// <summary>Loses a link outright.</summary>
        public static void Forget(Link link)
        {
            // Only drops the entry. Unlike Detach, it leaves ZDO keys and AI state as they are.
            Active.Remove(link);
        }

        /// <summary>Summoned spirits are marked on their ZDO - no tying them.</summary>
        private static readonly int EpicSpiritHash = "el-spirit".GetStableHashCode();
        /// <summary>
        /// An invalid or missing view reads as "not a spirit" rather than blocking.
        /// </summary>
        private static bool EpicSpirit(Tameable tame)
        {
            return tame.m_nview != null && tame.m_nview.IsValid() && tame.m_nview.GetZDO().GetLong(EpicSpiritHash, 0L) != 0L;
        }

        /// <summary>Click a tame animal while holding a leash.</summary>
        public static void Use(Player player, Tameable tame, ItemDrop.ItemData item, Tier tier)
        {
            // Read once for every message below.
            string name = tame.GetHoverName();

            // Illusions, summons and untamed animals are rejected before the toggle check, so
            // clicking them never detaches anything.
            if (tame.m_character != null && Illusions.IsIllusion(tame.m_character))
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_illusion_touch"));
                return;
            }
            // Summoned beasts (EL_ prefabs) cannot be leashed.
            if (Ranks.PrefabName(tame.gameObject).StartsWith("EL_", StringComparison.Ordinal) || EpicSpirit(tame))
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_summon_touch"));
                return;
            }
            if (!tame.IsTamed())
            {
                player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_not_tamed"));
                return;
            }

            // A second click on a leashed tame takes the line off. This happens before the holder,
            // rider and item checks, so any leash can do it.
            var existing = ForTame(tame);
            if (existing != null)
            {
                Detach(existing, "gcls_detached");
                return;
            }

            ZNetView view = tame.m_nview;

            // Tied to a post: touching the animal is what comes off.
            if (Posts.IsTied(view.GetZDO())) { Posts.Take(player, tame); return; }

            // Holder (ownership) takes priority - own animal only
            var holder = HolderOf(view.GetZDO()); if (holder != null && holder != player) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_other_holder", name)); return; }

            // A ridden animal cannot be leashed from the ground.
            if (tame.HaveRider()) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_riding")); return; }

            if (tame.m_character != null && Bonds.IsFainted(tame.m_character)) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_is_fainted", name)); return; }

            // A worn-out leash cannot start a new line.
            if (item.m_durability <= 0f) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_broken")); return; }

            // Items stored in the leash bar are gated by slot unlocks. Any other item must sit in
            // the hotbar.
            if (LeashBar.Contains(player, item))
            {
                if (!LeashBar.Active(player, item))
                {
                    // The message shows the 1-based slot and the level it needs. The index is
                    // clamped to 0..4, so slot x=6 reports Levels[4].
                    player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_locked", item.m_gridPos.x + 1, LeashBar.Levels[Mathf.Clamp(item.m_gridPos.x, 0, 4)]));
                    return;
                }
            }
            else
            {
                if (!InHotbar(item)) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_leash_hotbar")); return; }
                // Only one leash from the hotbar at a time.
                var hotbar = LeashBar.HotbarLink(player, item);
                // The other link's tame name is empty when that tame is gone.
                if (hotbar != null) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gclb_hotbar_one_attach", hotbar.Tame != null ? hotbar.Tame.GetHoverName() : "")); return; }
            }

            // EnsureId may write a fresh id into the item here. An item already leading another
            // animal has its id in Active and is refused.
            var inUse = ForItemId(EnsureId(item));
            if (inUse != null) { player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_in_use", inUse.Tame != null ? inUse.Tame.GetHoverName() : "")); return; }

            // The current follow target and whether a patrol point exists are captured for
            // RestoreAi. Only the bool from GetPatrolPoint is kept.
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            
            Vector3 patrolPos;
            var link = Attach(player, tame, item, tier, ai != null ? ai.GetFollowTarget() : null, ai != null && ai.GetPatrolPoint(out patrolPos));
            
            // Attach returns null for a tame without Character or a valid view, and then no
            // message is shown.
            if (link != null) player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcls_attached", name, Ranks.Text(link.Load)));
        }

        /// <summary>Attaches a line to an animal. <paramref name="prevFollow"/> and
        /// <paramref name="prevPatrol"/> are what the animal was doing before, for when the line comes off.</summary>
        public static Link Attach(Player player, Tameable tame, ItemDrop.ItemData item, Tier tier,
            GameObject prevFollow, bool prevPatrol)
        {
            var animal = tame.GetComponent<Character>();
            ZNetView view = tame.m_nview;
            if (animal == null || view == null || !view.IsValid()) return null;

            string id = EnsureId(item);
            // Ownership is taken first so the key writes below are made by this client as owner.
            view.ClaimOwnership();
            // TickLink compares this value with the holder's session every frame to notice a
            // takeover.
            view.GetZDO().Set(Plugin.HolderHash, Session(player));
            view.GetZDO().Set(Plugin.TierHash, tier.Level, false);
            // A re-leashed escaped animal loses its escaped flag. The write is skipped when the
            // flag is already clear.
            if (view.GetZDO().GetBool(Plugin.EscapedHash, false)) view.GetZDO().Set(Plugin.EscapedHash, false);

            var ai = tame.GetComponent<MonsterAI>();
            // NextCheck delays the first possible wear by one check interval.
            var link = new Link
            {
                Holder = player,
                ItemId = id,
                Item = item,
                Tame = tame,
                Animal = animal,
                Ai = ai,
                View = view,
                Tier = tier,
                Load = Ranks.Of(animal),
                NextCheck = Time.time + Plugin.CheckInterval.Value,
                PrevFollow = prevFollow,
                PrevPatrol = prevPatrol,
            };

            // The animal follows the leash holder through MonsterAI.
            if (ai != null)
            {
                // The patrol point is cleared so the animal follows the holder instead. RestoreAi
                // puts it back from PrevPatrol.
                ai.ResetPatrolPoint();
                ai.SetFollowTarget(player.gameObject);
            }

            // Appended at the end, while Tick walks the list from the end.
            Active.Add(link);
            return link;
        }

        /// <summary>Takes a line off an animal and restores its AI. <paramref name="release"/>
        /// is false when the ownership keys are not to be cleared here.</summary>
        public static void Detach(Link link, string messageKey, bool release = true)
        {
            // Removed first, so lookups during the rest of the teardown no longer find the link.
            Active.Remove(link);
            link.ClearCommands();
            var name = link.Tame != null ? link.Tame.GetHoverName() : "";

            if (release && link.View != null && link.View.IsValid())
            {
                ZDO zdo = link.View.GetZDO();
                // Keys are only cleared when nobody or this link's holder is recorded, so a newer
                // holder's keys survive.
                var held = zdo.GetLong(Plugin.HolderHash, 0L); if (held == 0 || held == Session(link.Holder))
                {
                    // Ownership is claimed before writing, as in Attach.
                    if (!link.View.IsOwner()) link.View.ClaimOwnership();
                    zdo.Set(Plugin.HolderHash, 0L); zdo.Set(Plugin.TierHash, 0, false); ClearLengths(zdo);
                    Bonds.ClearLight(link.View);
                }
                // The AI is restored whenever release is true, even when the keys belonged to
                // someone else.
                RestoreAi(link);
            }
            // A null key suppresses the message, and only the local holder sees it.
            if (messageKey != null && link.Holder != null && link.Holder == Player.m_localPlayer)
                link.Holder.Message(MessageHud.MessageType.Center, GcLoc.Get(messageKey, name));
        }

        /// <summary>Drops a line's ownership keys.</summary>
        public static void ClearKeys(ZDO zdo, Player holder)
        {
            // Same holder guard as Detach. Here the light value is zeroed directly instead of
            // through Bonds.ClearLight.
            var held = zdo.GetLong(Plugin.HolderHash, 0L); if (held != 0 && held != Session(holder)) return;
            zdo.Set(Plugin.HolderHash, 0L); zdo.Set(Plugin.TierHash, 0, false); ClearLengths(zdo);
            zdo.Set(Bonds.LightHash, 0f);
        }

        /// <summary>Clears the zone-persistent lead values from an animal's ZDO.</summary>
        public static void ClearLengths(ZDO zdo)
        {
            // Each value is written only when nonzero, avoiding needless ZDO updates.
            if (zdo.GetFloat(Plugin.MinLengthHash, 0f) != 0f) zdo.Set(Plugin.MinLengthHash, 0f);
            if (zdo.GetFloat(Plugin.MaxLengthHash, 0f) != 0f) zdo.Set(Plugin.MaxLengthHash, 0f);
            if (zdo.GetFloat(Plugin.BonusHash, 0f) != 0f) zdo.Set(Plugin.BonusHash, 0f);
            // Unique effect keys are cleared together with the lengths.
            LeashUniqueEffects.ClearAnimal(zdo);
        }

        public static void WriteBonus(ZDO zdo, float bonus)
        {
            // Writes only on a change above 0.001: a stored 1.0 and a new 1.0005 cause no write.
            if (Mathf.Abs(zdo.GetFloat(Plugin.BonusHash, 0f) - bonus) > 0.001f) zdo.Set(Plugin.BonusHash, bonus);
        }

        public static void WriteLengths(ZDO zdo, float min, float max)
        {
            // Same idea with a 0.01 tolerance per length, so per-frame calls from TickLink rarely
            // write.
            if (Mathf.Abs(zdo.GetFloat(Plugin.MinLengthHash, 0f) - min) > 0.01f) zdo.Set(Plugin.MinLengthHash, min);
            if (Mathf.Abs(zdo.GetFloat(Plugin.MaxLengthHash, 0f) - max) > 0.01f) zdo.Set(Plugin.MaxLengthHash, max);
        }

        /// <summary>The line snaps: both sides lose it. The animal no longer leads - it follows
        /// no one until taken again.</summary>
        public static void Escape(Link link)
        {
            // Detach has already restored the old AI. The lines below override that restore so the
            // animal follows no one.
            Detach(link, "gcls_snapped");
            // Only the owner writes the escape state.
            if (link.View == null || !link.View.IsValid() || !link.View.IsOwner()) return;
            ZDO zdo = link.View.GetZDO();
            zdo.Set(Plugin.EscapedHash, true);
            // Clears the follow value stored on the ZDO, not just the AI's target, and only when
            // it is set.
            if (zdo.GetString(ZDOVars.s_follow, "").Length > 0) zdo.Set(ZDOVars.s_follow, "");
            if (link.Ai != null)
            {
                link.Ai.SetFollowTarget(null);
                link.Ai.ResetPatrolPoint();
            }
        }

        private static void RestoreAi(Link link)
        {
            var ai = link.Ai;
            if (ai == null) return;
            // A previous follow target counts only while its object is still active. Otherwise the
            // saved patrol choice decides.
            if (link.PrevFollow != null && link.PrevFollow.activeInHierarchy)
            {
                ai.SetFollowTarget(link.PrevFollow);
                ai.ResetPatrolPoint();
            }
            else
            {
                ai.SetFollowTarget(null);
                if (link.PrevPatrol)
                {
                    ai.SetPatrolPoint();
                }
                else
                {
                    ai.ResetPatrolPoint();
                }
            }
        }

        // ---------------------------------------------------------------
        // Per-frame logic
        // ---------------------------------------------------------------

        public static void Tick()
        {
            // Cleared each frame and set again by any local link that is being dragged.
            Dragging = false;
            // Iterate backwards and index from the live count: a detach shrinks the list.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk by more than one entry during an earlier
                // tick.
                if (i >= Active.Count) continue;
                var link = Active[i];
                try
                {
                    TickLink(link);
                }
                catch (Exception e)
                {
                    // One report, not one per frame: this walk runs every frame for every leash.
                    if (!reportedError)
                    {
                        reportedError = true;
                        // reportedError is never reset, so a single warning is logged for the
                        // process lifetime.
                        Plugin.Log.LogWarning("Tierleinen: Fehler bei einer Leine, sie wird gelöst: " + e);
                    }
                    // If Detach itself throws, the link is still removed so it cannot fail every
                    // frame.
                    try { Detach(link, null); }
                    catch (Exception) { Active.Remove(link); }
                }
            }
        }

        private static bool reportedError;

        private static void TickLink(Link link)
        {
            bool viewValid = link.View != null && link.View.IsValid();
            // A lost or dead holder or animal ends the link. Keys are released only when the view
            // is valid enough to write.
            if (link.Holder == null || link.Holder.IsDead() || link.Animal == null || link.Animal.IsDead() || !viewValid)
            {
                Detach(link, null, viewValid);
                return;
            }

            if (!Plugin.On)
            {
                // Turning the plugin off takes every line off on the next tick.
                Detach(link, "gcls_detached");
                return;
            }

            // Somebody else holds this animal now.
            if (link.View.GetZDO().GetLong(Plugin.HolderHash, 0L) != Session(link.Holder))
            {
                // Another client holds the animal now, so release is false and their keys stay.
                Detach(link, "gcls_taken", false);
                return;
            }

            // Ridden by another player: the line goes to them.
            long rider = link.View.GetZDO().GetLong(ZDOVars.s_user, 0L);
            // A rider counts only while that player can be found.
            bool ridden = rider != 0 && Plugin.FindPlayer(rider) != null;
            // The rider id is compared with the holder's player id here, not with the session user
            // id.
            if (ridden && rider != link.Holder.GetPlayerID())
            {
                // The owner clears the keys so the rider can take over. Detach then runs without
                // releasing.
                if (link.View.IsOwner()) ClearKeys(link.View.GetZDO(), link.Holder);
                Detach(link, "gcls_ridden", false);
                return;
            }
            // On a change between ridden and not ridden, commands are dropped and strain time
            // restarts.
            if (ridden != link.Ridden)
            {
                link.Ridden = ridden;
                link.ClearCommands();
                link.Stretched = 0f;
            }

            // Searched by id, first in the inventory and then in the leash bar, so a moved or
            // re-packed item keeps its link.
            var item = FindItem(link.Holder.GetInventory(), link.ItemId) ?? LeashBar.Find(link.Holder, link.ItemId);
            if (item == null)
            {
                Detach(link, "gcls_lost_item");
                return;
            }
            link.Item = item;
            string json = LeashMagic.JsonOf(item);
            // A reference check: the bond is parsed again only when JsonOf returns a different
            // string instance.
            if (!ReferenceEquals(json, link.BondJson))
            {
                link.BondJson = json;
                link.Bond = Bonds.Of(item);
            }
            // A worn-out item snaps the line unless the bond is unbreakable.
            if (item.m_durability <= 0f && !link.Bond.Unbreakable)
            {
                Escape(link);
                return;
            }

            // The same slot rules as Use, re-checked every frame.
            if (LeashBar.Contains(link.Holder, item))
            {
                if (!LeashBar.Active(link.Holder, item))
                {
                    Detach(link, "gclb_locked_detach");
                    return;
                }
            }
            else
            {
                if (!InHotbar(item))
                {
                    Detach(link, "gcls_not_hotbar");
                    return;
                }
                var other = LeashBar.HotbarLink(link.Holder, item);
                // The leftmost hotbar link wins. With links in slots 2 and 5, the one from slot 5
                // detaches.
                if (other != null && other.Item.m_gridPos.x < item.m_gridPos.x)
                {
                    Detach(link, "gclb_hotbar_detach");
                    return;
                }
            }

            // Ownership is reclaimed if lost, because the writes below need it.
            if (!link.View.IsOwner()) link.View.ClaimOwnership();
            ZDO zdo = link.View.GetZDO();
            WriteLengths(zdo, link.SlackUntil, link.StrainFrom);
            WriteBonus(zdo, link.Bonus);

            // While in portal travel, the rest of the tick is skipped until UpdateTravel clears
            // the flag.
            if (link.Traveling)
            {
                link.ClearCommands();
                return;
            }
            // While ridden, no follow, distance or wear logic runs.
            if (link.Ridden) return;

            Control.Check(link);
            // Re-asserts the holder as follow target in case anything else changed it.
            if (link.Ai != null && link.Ai.GetFollowTarget() != link.Holder.gameObject) link.Ai.SetFollowTarget(link.Holder.gameObject);

            float span = Span(link.Holder.transform.position, link.Animal);
            // Fetch may move the animal, so the distance is measured again.
            if (link.Bond.Fetch && LeashUniqueEffects.Fetch(link, span)) span = Span(link.Holder.transform.position, link.Animal);
            // Past SlipFrom the line simply comes off, with no escape state and no wear.
            if (span > link.SlipFrom)
            {
                Detach(link, "gcls_too_far");
                return;
            }

            // Paid-out line is drawn back in once nothing needs it any more.
            if (link.PaidOut > 0f && link.AttackTarget == null && (link.Ai == null || link.Ai.m_targetCreature == null) && (!link.GoTo.HasValue || link.GoToReached))
            {
                float reach = span;
                if (link.GoTo.HasValue) reach = Mathf.Max(span, Utils.DistanceXZ(link.Holder.transform.position, link.GoTo.Value));
                float ratio = (reach / 0.9f + 0.5f) / Mathf.Max(0.1f, link.FullStrainFrom);
                link.PaidOut = Mathf.Min(link.PaidOut, ratio);
                // Once within 0.001 of the base length ratio, the extra line is dropped entirely.
                if (link.PaidOut <= Plugin.LengthRatio(link.Tier, item, item.m_quality) + 0.001f) link.PaidOut = 0f;
            }

            // The holder walking away from a straining animal is leading it.
            if (link.Holder == Player.m_localPlayer)
            {
                // Dragging works with hysteresis: it starts past DragFrom and continues past the
                // lower StrainFrom while DragUntil lasts.
                bool dragging = Time.time < link.DragUntil;
                if (span > link.DragFrom || (dragging && span > link.StrainFrom))
                {
                    var toHolder = link.Holder.transform.position - link.Animal.transform.position;
                    var velocity = link.Holder.GetVelocity();
                    toHolder.y = 0f;
                    velocity.y = 0f;
                    // toHolder points from animal to holder. Holder speed above 0.5 away from the
                    // animal keeps the drag going for 1.5 s more.
                    if (Vector3.Dot(velocity, toHolder.normalized) > 0.5f) link.DragUntil = Time.time + 1.5f;
                }
                if (Time.time < link.DragUntil && span > link.StrainFrom) Dragging = true;
            }

            // After a whistle, strain time is zeroed and no wear happens.
            if (Time.time < link.WhistleUntil)
            {
                link.Stretched = 0f;
                return;
            }

            // Strain time accumulates only after NextCheck. Between FreeUntil and StrainFrom it is
            // kept, so a brief slack does not reset it.
            if (span > link.StrainFrom && Time.time >= link.NextCheck)
            {
                link.Stretched += Time.deltaTime;
                float interval = Mathf.Max(0.25f, Plugin.CheckInterval.Value);
                if (link.Stretched >= interval)
                {
                    // Leftover time carries over: with interval 1 and 2.5 s of strain, two wears
                    // happen and 0.5 remains.
                    link.Stretched -= interval;
                    Wear(link, link.Ai != null && link.Ai.m_targetCreature != null);
                }
            }
            else if (span <= link.FreeUntil)
            {
                link.Stretched = 0f;
            }
        }

        /// <summary>A strained line wears the leash down; at zero it snaps.</summary>
        private static void Wear(Link link, bool fighting)
        {
            var item = link.Item;
            if (link.Bond.Unbreakable) return;
            // Example: Load 3, LoadReduction 2, Gentle 25 and factor 1 give max(0.5, 2) × 0.75 =
            // 1.5. Gentle of 100 or more gives no wear.
            float wear = Mathf.Max(0.5f, link.Load - 0.5f * link.Bond.LoadReduction) * Mathf.Clamp01(1f - link.Bond.Gentle / 100f) * Plugin.WearFactorAt(link.Tier, link.SlackUntil, item.m_quality);
            item.m_durability = Mathf.Max(0f, item.m_durability - wear);
            if (item.m_durability <= 0f)
            {
                Escape(link);
                return;
            }
            if (Time.time >= link.NextWearMessage)
            {
                // Wear messages come at most every 4 s. Ceiling rounding shows 0.2 durability as
                // 1.
                link.NextWearMessage = Time.time + 4f;
                int current = Mathf.CeilToInt(item.m_durability);
                int max = Mathf.CeilToInt(item.GetMaxDurability());
                Gc.TopLeft(fighting ? GcLoc.Get("gcls_wear_fight", current, max, link.Tame.GetHoverName()) : GcLoc.Get("gcls_wear", current, max));
            }
        }

        // ---------------------------------------------------------------
        // Portal travel
        // ---------------------------------------------------------------

        public static void BeginTravel(Player player)
        {
            // With travel disabled, no links are marked, so the lines do not come along.
            if (!Plugin.PortalTravel.Value) return;
            int slot = 0;
            foreach (var l in Active)
            {
                if (l.Holder == player)
                {
                    l.Traveling = true;
                    // Slots are numbered 0..n-1 in Active order for this holder only. Place uses
                    // them.
                    l.TravelSlot = slot++;
                }
            }
        }

        public static void UpdateTravel(Player player)
        {
            int count = 0;
            foreach (var l in Active) if (l.Traveling && l.Holder == player) count++;
            if (count == 0) return;

            bool teleporting = player.m_teleporting;
            // Placement starts once the teleport timer passes 2 s and repeats every frame until
            // teleporting ends.
            bool arrived = teleporting && player.m_teleportTimer > 2f;
            foreach (var l in Active)
            {
                if (!l.Traveling || l.Holder != player) continue;
                if (l.Animal == null || l.View == null || !l.View.IsValid())
                {
                    // Links whose animal or view is gone just stop travelling.
                    l.Traveling = false;
                }
                else if (!teleporting || arrived)
                {
                    // One last placement lands on the floor after the teleport ends. NextCheck is
                    // then pushed back so wear does not start at once.
                    Place(l, player, count, !teleporting);
                    if (!teleporting)
                    {
                        l.Traveling = false;
                        l.NextCheck = Time.time + Plugin.CheckInterval.Value;
                    }
                }
            }
        }

        /// <summary>Puts a travelling animal in a row in front of its holder.</summary>
        private static void Place(Link link, Player holder, int count, bool land)
        {
            var t = holder.transform;
            var forward = t.forward;
            forward.y = 0f;
            // Falls back to world forward when the holder faces straight up or down.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, forward);
            // Centres the row: with 3 animals, slots 0, 1 and 2 get offsets -1.6, 0 and 1.6.
            float offset = (link.TravelSlot - (count - 1) * 0.5f) * 1.6f;
            var pos = t.position + forward * (1.5f + Reach(link.Animal)) + side * offset;
            // On landing, the floor is searched from 0.8 above and the animal is set 0.1 over it.
            // Otherwise the holder's height is kept.
            if (land && ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(pos + Vector3.up * 0.8f, out float floor))
                pos.y = floor + 0.1f;

            var animal = link.Animal;
            animal.transform.position = pos;
            animal.transform.rotation = Quaternion.LookRotation(forward);
            var body = animal.m_body;
            if (body != null)
            {
                // The rigidbody is moved too and non-kinematic velocity is zeroed, so old motion
                // does not carry the animal off.
                body.position = pos;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            // Writes the position to the ZDO so other clients see the move.
            link.View.GetZDO().SetPosition(pos);
        }
    }
}
