/*
 * Replaces the game's nearest-food search for MonsterAI with a wider search, capped at maxRange
 * times RangeFactor, that only accepts food the animal has a path to, with path results cached for
 * a while. For tamed animals it ranks the hungry tamed animals of the same prefab nearby, lets
 * each animal ranked above this one claim one unit of its own nearest reachable food, and gives
 * this animal only what is left. If higher animals claimed everything, it waits up to WaitSeconds
 * and then eats anyway. It also stores the best partner's care level when an animal becomes
 * pregnant, for the birth hook. It adds rank, waiting and partner lines to the hover text. The
 * Harmony classes route game calls into FeedOrder, and Plugin.Awake binds the settings, applies
 * the patches and builds the menu.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GC.Shared;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Mods.Futterfolge
{
    internal static class FeedOrder
    {
        /// <summary>
        /// Bound in Init; the null! placeholders mean every other member needs Init to have run
        /// first.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<float> RangeFactor = null!;
        internal static ConfigEntry<float> WaitSeconds = null!;
        internal static ConfigEntry<bool> PregnantLast = null!;
        internal static ConfigEntry<bool> BestPartner = null!;
        internal static ConfigEntry<bool> Wild = null!;
        internal static ConfigEntry<bool> ShowRank = null!;
        private static BepInEx.Logging.ManualLogSource log = null!;
        /// <summary>
        /// Set by Report after the first exception, so only one warning is ever logged.
        /// </summary>
        private static bool reported;

        /// <summary>
        /// ZDO keys shared with other modules. This code only reads care level and the leash
        /// values; it writes only MateLevelHash.
        /// </summary>
        private static readonly int CareLevelHash = "gc_care_level".GetStableHashCode();
        private static readonly int HolderHash = "gc_leash_holder".GetStableHashCode();
        private static readonly int TiedHash = "gc_leash_tied".GetStableHashCode();
        private static readonly int PostHash = "gc_leash_post".GetStableHashCode();
        private static readonly int MaxLengthHash = "gc_leash_max".GetStableHashCode();
        private static readonly int MateLevelHash = "gc_ff_mate_level".GetStableHashCode();
        /// <summary>
        /// Zero means "not looked up yet"; FoodAround fills it on first use.
        /// </summary>
        private static int itemMask;
        /// <summary>
        /// Caps on fresh HavePath calls per search, for this animal and for each higher rival.
        /// Cached path results do not count toward them.
        /// </summary>
        private const int OwnPathChecks = 3;
        private const int RivalPathChecks = 2;
        /// <summary>
        /// A wait with no KeepWaiting call for longer than this is treated as over and restarts
        /// from zero.
        /// </summary>
        private const float WaitGap = 25f;
        /// <summary>
        /// Seconds a path result, reachable or not, stays cached.
        /// </summary>
        private const float PathMemory = 20f;
        /// <summary>
        /// Seconds a hover rank is reused before it is recomputed.
        /// </summary>
        private const float RankMemory = 1f;
        private const float DefaultLeashLength = 10f;
        /// <summary>
        /// Cleanup does nothing until Time.time reaches this, so it runs at most every 30 seconds.
        /// </summary>
        private static float nextCleanup;

        /// <summary>
        /// Since is when the current wait began; Last is the latest search that chose to wait.
        /// </summary>
        private sealed class Wait { public float Since; public float Last; }
        private static readonly Dictionary<Character, Wait> Waiting = new Dictionary<Character, Wait>();
        /// <summary>
        /// Keyed by PathKey; the value pairs the path result with the Time.time at which it
        /// expires.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<bool, float>> Paths = new Dictionary<long, KeyValuePair<bool, float>>();
        /// <summary>
        /// Place is 1-based among Count ranked animals; Until is the expiry time.
        /// </summary>
        private sealed class Shown { public float Until; public int Place; public int Count; }
        private static readonly Dictionary<Character, Shown> Ranks = new Dictionary<Character, Shown>();

        private sealed class Food
        {
            public ItemDrop Item;
            public Vector3 Position;
            public float Distance;
            /// <summary>
            /// Units not yet claimed by a higher-ranked rival; LeftAfterHigher decrements it.
            /// </summary>
            public int Left;
        }

        /// <summary>
        /// Snapshot of one animal's ranking data, taken once per search.
        /// </summary>
        private sealed class Rival
        {
            public Character Animal;
            public MonsterAI AI;
            public float Level;
            public int Stars;
            public bool Pregnant;
            public ZDOID Id;
        }

        /// <summary>
        /// Synced entries go through Gc.BindSynced, while ShowRank uses plain Gc.Bind because it
        /// only affects this client's hover text.
        /// </summary>
        internal static void Init(ConfigFile config, BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            Enabled = Gc.BindSynced(config, "1 - Futter", "Enabled", true,
                "Futter-Reihenfolge: Zahme Tiere sehen Futter weiter (wenn ein Weg hinführt), und das Tier mit der höchsten Stufe einer Sorte frisst zuerst. Aus: wie Valheim.");
            RangeFactor = Gc.BindSynced(config, "1 - Futter", "RangeFactor", 2f,
                "Faktor auf Valheims Umkreis, in dem ein Tier Futter sucht (2 = doppelt so weit). Es frisst nur, wenn ein Weg hinführt.",
                new AcceptableValueRange<float>(1f, 4f));
            WaitSeconds = Gc.BindSynced(config, "1 - Futter", "WaitSeconds", 60f,
                "So viele Sekunden lässt ein Tier ranghöheren den Vortritt; danach frisst es trotzdem (falls ein höheres nicht hinkommt). 0 = nie warten.",
                new AcceptableValueRange<float>(0f, 600f));
            PregnantLast = Gc.BindSynced(config, "1 - Futter", "PregnantLast", true,
                "Trächtige Tiere stellen sich hinten an: Für die Zucht brauchen sie kein Futter, so werden zuerst die Tiere satt, die sich paaren können.");
            Wild = Gc.BindSynced(config, "1 - Futter", "WildAnimals", false,
                "Auch wilde Tiere sehen Futter so weit (beim Zähmen). Eine Reihenfolge gibt es bei wilden Tieren nicht. Standard aus, damit das Zähmen nicht leichter wird.");
            BestPartner = Gc.BindSynced(config, "2 - Zucht", "BestPartner", true,
                "Mit GC_Tiere: Für die Stufe des Jungen zählt der beste satte Partner beim Trächtigwerden (höchste Stufe im Partner-Umkreis), nicht das nächste Tier.");
            ShowRank = Gc.Bind(config, "3 - Anzeige", "ShowRank", true,
                "Am hungrigen zahmen Tier anzeigen, an welcher Stelle es beim Fressen steht, und ob es gerade wartet.");
        }

        /// <summary>
        /// Returning false sends the call back to the game's own search: when disabled, when not
        /// allowed by the module, with no consumable list, or for wild animals unless WildAnimals
        /// is on.
        /// </summary>
        internal static bool Handles(MonsterAI ai)
        {
            if (!Enabled.Value || !Plugin.Module.Allowed) return false;
            var self = ai.m_character;
            if (self == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) return false;
            return self.IsTamed() || Wild.Value;
        }

        /// <summary>
        /// Example: maxRange 20 with factor 2 searches 40 units, and rivals are gathered within 80.
        /// </summary>
        internal static ItemDrop Find(MonsterAI ai, float maxRange)
        {
            Cleanup();
            var self = ai.m_character;
            var range = maxRange * RangeFactor.Value;
            var foods = FoodAround(ai, self, range);
            var reserved = false;
            // Wild animals skip ranking, so reserved stays false and they never wait.
            var found = self.IsTamed() ? Reachable(ai, self, LeftAfterHigher(self, foods, range, out reserved)) : Reachable(ai, self, foods);
            // Nothing is reachable only because higher animals took it. While the wait lasts, null
            // means "eat nothing now"; once it runs out, the full list is searched.
            if (found == null && reserved)
            {
                if (KeepWaiting(self)) return null;
                return Reachable(ai, self, foods);
            }
            // Either food was found or nothing was reserved, so any running wait ends.
            StopWaiting(self);
            return found;
        }

        /// <summary>
        /// Returns edible items within range and inside the animal's leash reach, sorted nearest
        /// first.
        /// </summary>
        private static List<Food> FoodAround(MonsterAI ai, Character self, float range)
        {
            if (itemMask == 0) itemMask = LayerMask.GetMask("item");
            var foods = new List<Food>();
            var seen = new HashSet<ItemDrop>();
            var center = self.transform.position;
            var reach = ReachOf(self, ai.m_consumeRange);
            var hits = Physics.OverlapSphere(center, range, itemMask);
            foreach (var col in hits)
            {
                var drop = col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
                // An item can have several colliders on one rigidbody, so the HashSet keeps each
                // ItemDrop once.
                if (drop == null || !seen.Add(drop)) continue;
                if (drop.m_nview == null || !drop.m_nview.IsValid()) continue;
                if (!ai.CanConsume(drop.m_itemData)) continue;
                var at = drop.transform.position;
                if (!reach.Covers(at)) continue;
                // A stack of 0 still counts as one unit, so the item can be claimed.
                foods.Add(new Food { Item = drop, Position = at, Distance = Vector3.Distance(at, center), Left = Mathf.Max(1, drop.m_itemData.m_stack) });
            }
            foods.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return foods;
        }

        /// <summary>
        /// Walks foods nearest first. Cached results are free, but fresh path checks stop after
        /// three. Later items with a cached "reachable" are still accepted because the loop
        /// continues instead of breaking.
        /// </summary>
        private static ItemDrop Reachable(MonsterAI ai, Character self, List<Food> foods)
        {
            int checks = 0;
            foreach (var food in foods)
            {
                if (Known(self, food, out var ok)) { if (ok) return food.Item; continue; }
                if (checks >= OwnPathChecks) continue;
                checks++;
                if (Check(ai, self, food)) return food.Item;
            }
            return null;
        }

        /// <summary>
        /// Rivals are searched at twice the range because a rival up to range away from a food that
        /// is up to range away from self can compete for it.
        /// </summary>
        private static List<Food> LeftAfterHigher(Character self, List<Food> foods, float range, out bool reserved)
        {
            reserved = false;
            if (foods.Count == 0) return foods;
            var rivals = Rivals(self, 2f * range);
            // A count of one or less means only self is in the list.
            if (rivals.Count <= 1) return foods;
            rivals.Sort(Higher);
            foreach (var rival in rivals)
            {
                // Only animals sorted ahead of self claim food; those ranked below never affect
                // it.
                if (rival.Animal == self) break;
                var food = PickFor(rival, foods, range);
                // Each higher rival claims one unit of its nearest reachable food. Example: a
                // stack of 1 that is nearest to two higher rivals goes to the first, and the
                // second must pick elsewhere.
                if (food != null) { food.Left--; reserved = true; }
            }
            if (!reserved) return foods;
            // The Food objects are shared with the caller's list, so Find's fallback still sees
            // the same items.
            return foods.FindAll(food => food.Left > 0);
        }

        /// <summary>
        /// Collects hungry tamed animals with the same ZDO prefab and the same GameObject name
        /// within around. Self is always added, without the WouldEat test, so it has a place in the
        /// ranking.
        /// </summary>
        private static List<Rival> Rivals(Character self, float around)
        {
            var rivals = new List<Rival>();
            var nview = self.m_nview;
            if (nview == null || !nview.IsValid()) return rivals;
            var prefab = nview.GetZDO().GetPrefab();
            string name = null;
            var center = self.transform.position;
            var limit = around * around;
            bool included = false;
            foreach (var baseAi in BaseAI.BaseAIInstances)
            {
                var other = baseAi as MonsterAI;
                if (other == null || other.m_character == null) continue;
                var animal = other.m_character;
                if (animal == self)
                {
                    included = true;
                    rivals.Add(Make(animal, other));
                    continue;
                }
                var their = other.m_nview;
                if (their == null || !their.IsValid()) continue;
                var zdo = their.GetZDO();
                if (zdo.GetPrefab() != prefab) continue;
                if ((animal.transform.position - center).sqrMagnitude > limit) continue;
                // The name is read lazily, only once a candidate passes the cheaper checks.
                if (name == null) name = self.gameObject.name;
                if (other.gameObject.name != name) continue;
                if (!WouldEat(animal, other, zdo)) continue;
                rivals.Add(Make(animal, other));
            }
            // Self may be missing from BaseAIInstances; in that case it is added through
            // GetBaseAI.
            if (!included)
            {
                var itself = self.GetBaseAI() as MonsterAI;
                if (itself != null) rivals.Add(Make(self, itself));
            }
            return rivals;
        }

        /// <summary>
        /// Excludes dead, wild, alerted, not hungry, and ridden animals from the competition.
        /// </summary>
        private static bool WouldEat(Character animal, MonsterAI ai, ZDO zdo)
        {
            if (animal.IsDead() || !animal.IsTamed()) return false;
            if (zdo.GetBool(ZDOVars.s_alert, false)) return false;
            var tame = ai.m_tamable;
            if (tame == null || !tame.IsHungry()) return false;
            if (tame.m_saddle != null && tame.m_saddle.HaveValidUser()) return false;
            return true;
        }

        private static Rival Make(Character animal, MonsterAI ai)
        {
            var nview = animal.m_nview;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return new Rival
            {
                Animal = animal, AI = ai,
                Level = zdo != null ? zdo.GetFloat(CareLevelHash, 0f) : 0f,
                Stars = animal.GetLevel(),
                Pregnant = zdo != null && zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0,
                Id = animal.GetZDOID()
            };
        }

        /// <summary>
        /// A default Reach has limited false, so Covers accepts every point; that is how an
        /// unleashed animal is represented.
        /// </summary>
        private readonly struct Reach
        {
            private readonly Vector3 center;
            private readonly float radius;
            private readonly bool limited;
            public Reach(Vector3 center, float radius) { this.center = center; this.radius = radius; limited = true; }
            public bool Covers(Vector3 point)
            {
                if (!limited) return true;
                return (point - center).sqrMagnitude <= radius * radius;
            }
        }

        /// <summary>
        /// Comparator where negative puts a first. Pregnant animals go last if PregnantLast is on,
        /// then higher care level, then more stars, then lower ZDOID. Example: a at level 3 and b
        /// at level 5 gives 1, so b ranks first.
        /// </summary>
        private static int Higher(Rival a, Rival b)
        {
            if (PregnantLast.Value && a.Pregnant != b.Pregnant) return a.Pregnant ? 1 : -1;
            var order = b.Level.CompareTo(a.Level);
            if (order != 0) return order;
            order = b.Stars.CompareTo(a.Stars);
            // The ZDOID tie-break gives every animal a definite place even when level and stars
            // are equal.
            if (order == 0) return a.Id.CompareTo(b.Id);
            return order;
        }

        /// <summary>
        /// Applies the same range and leash limits from the rival's own position and tries the
        /// nearest candidates first, with at most two fresh path checks.
        /// </summary>
        private static Food PickFor(Rival rival, List<Food> foods, float range)
        {
            var mouth = rival.Animal.transform.position;
            var reach = ReachOf(rival.Animal, rival.AI.m_consumeRange);
            var candidates = foods.FindAll(food => food.Left > 0
                && (food.Position - mouth).sqrMagnitude <= range * range
                && reach.Covers(food.Position));
            candidates.Sort((a, b) => ((a.Position - mouth).sqrMagnitude).CompareTo((b.Position - mouth).sqrMagnitude));
            int checks = 0;
            foreach (var food in candidates)
            {
                if (Known(rival.Animal, food, out var ok)) { if (ok) return food; continue; }
                if (checks >= RivalPathChecks) continue;
                checks++;
                if (Check(rival.AI, rival.Animal, food)) return food;
            }
            return null;
        }

        /// <summary>
        /// The animal id fills the high 32 bits; casting the item id to uint keeps its sign from
        /// spilling into them. Instance ids are local, so the cache is too.
        /// </summary>
        private static long PathKey(Character animal, Food food) =>
            ((long)animal.GetInstanceID() << 32) ^ (uint)food.Item.GetInstanceID();

        /// <summary>
        /// Returns true only for an unexpired entry, with ok carrying the cached result; expired
        /// entries count as unknown until Cleanup removes them.
        /// </summary>
        private static bool Known(Character animal, Food food, out bool ok)
        {
            if (Paths.TryGetValue(PathKey(animal, food), out var memory) && memory.Value > Time.time)
            {
                ok = memory.Key;
                return true;
            }
            ok = false;
            return false;
        }

        /// <summary>
        /// Caches negative results too, so an unreachable item is not rechecked for 20 seconds.
        /// </summary>
        private static bool Check(BaseAI ai, Character animal, Food food)
        {
            var ok = ai.HavePath(food.Position);
            Paths[PathKey(animal, food)] = new KeyValuePair<bool, float>(ok, Time.time + PathMemory);
            return ok;
        }

        /// <summary>
        /// A tied animal reaches around its post, or its own position if no post is stored; a held
        /// animal reaches around the holder's player. The radius is leash length plus eat range.
        /// Example: a stored 0 becomes 10, and with eat range 2 the radius is 12.
        /// </summary>
        private static Reach ReachOf(Character animal, float eatRange)
        {
            var nview = animal.m_nview;
            if (nview == null || !nview.IsValid()) return default;
            var zdo = nview.GetZDO();
            var length = zdo.GetFloat(MaxLengthHash, 0f);
            if (length <= 0f) length = DefaultLeashLength;
            if (zdo.GetInt(TiedHash, 0) == 1)
                return new Reach(zdo.GetVec3(PostHash, animal.transform.position), length + eatRange);
            var holder = zdo.GetLong(HolderHash, 0L);
            if (holder != 0L)
            {
                var player = PlayerBySession(holder);
                // If the holder is not among the known players, the circle centres on the animal
                // itself.
                return new Reach(player != null ? player.transform.position : animal.transform.position, length + eatRange);
            }
            return default;
        }

        /// <summary>
        /// Matches the stored holder value against each player's ZDOID UserID; returns null if none
        /// matches.
        /// </summary>
        private static Player PlayerBySession(long session)
        {
            foreach (var player in Player.GetAllPlayers())
                if (player != null && player.GetZDOID().UserID == session) return player;
            return null;
        }

        /// <summary>
        /// Care level stored by another module; 0 when the ZDO is invalid or the value is unset.
        /// </summary>
        internal static float LevelOf(Character animal)
        {
            var nview = animal.m_nview;
            if (nview == null || !nview.IsValid()) return 0f;
            return nview.GetZDO().GetFloat(CareLevelHash, 0f);
        }

        /// <summary>
        /// Example with WaitSeconds 60: the first call at t=100 starts the wait, t=150 still waits,
        /// and t=161 returns false. A gap over 25 seconds between calls restarts it. WaitSeconds 0
        /// never waits, because 0 &lt; 0 is false.
        /// </summary>
        private static bool KeepWaiting(Character self)
        {
            var now = Time.time;
            if (!Waiting.TryGetValue(self, out var wait) || now - wait.Last > WaitGap)
                Waiting[self] = wait = new Wait { Since = now };
            wait.Last = now;
            return now - wait.Since < WaitSeconds.Value;
        }

        /// <summary>
        /// Called when a search finds food and, through FeedEatenPatch, when the animal eats.
        /// </summary>
        internal static void StopWaiting(Character animal)
        {
            if (animal != null) Waiting.Remove(animal);
        }

        /// <summary>
        /// Same test as KeepWaiting but without starting or extending a wait, so hovering never
        /// changes state.
        /// </summary>
        private static bool IsWaiting(Character animal)
        {
            if (!Waiting.TryGetValue(animal, out var wait)) return false;
            var now = Time.time;
            return now - wait.Last <= WaitGap && now - wait.Since < WaitSeconds.Value;
        }

        /// <summary>
        /// Comparing a key to null also catches destroyed Unity objects, whose equality overload
        /// reports them as null.
        /// </summary>
        private static void Cleanup()
        {
            var now = Time.time;
            if (now < nextCleanup) return;
            nextCleanup = now + 30f;
            var stale = new List<Character>();
            foreach (var entry in Waiting) if (entry.Key == null || now - entry.Value.Last > 100f) stale.Add(entry.Key);
            foreach (var animal in stale) Waiting.Remove(animal);
            stale.Clear();
            foreach (var entry in Ranks) if (entry.Key == null || entry.Value.Until < now) stale.Add(entry.Key);
            foreach (var animal in stale) Ranks.Remove(animal);
            var outdated = new List<long>();
            foreach (var entry in Paths) if (entry.Value.Value <= now) outdated.Add(entry.Key);
            foreach (var key in outdated) Paths.Remove(key);
        }

        /// <summary>
        /// Only the ZDO owner writes the mate level, so one client records it.
        /// </summary>
        private static bool Owned(Procreation procreation) =>
            procreation.m_nview != null && procreation.m_nview.IsValid() && procreation.m_nview.IsOwner();

        internal static bool PregnantBefore(Procreation procreation) =>
            Owned(procreation) && procreation.IsPregnant();

        /// <summary>
        /// Acts only on state changes. Becoming pregnant stores the best ready mate's level, or -1
        /// if none or the feature is off. Ending a pregnancy resets a stored value to -1.
        /// </summary>
        internal static void AfterProcreate(Procreation procreation, bool before)
        {
            if (!Owned(procreation)) return;
            var after = procreation.IsPregnant();
            var zdo = procreation.m_nview.GetZDO();
            if (!before && after)
            {
                var mate = Enabled.Value && BestPartner.Value && Plugin.Module.Allowed && GcKern.ModLoaded("tiere")
                    ? BestMate(procreation, true) : null;
                var level = mate != null ? LevelOf(mate) : -1f;
                // Writes only when there is a level to store or an older one to overwrite, so the
                // ZDO is not touched otherwise.
                if (level >= 0f || zdo.GetFloat(MateLevelHash, -1f) >= 0f)
                    zdo.Set(MateLevelHash, level);
            }
            else if (before && !after && zdo.GetFloat(MateLevelHash, -1f) >= 0f)
            {
                zdo.Set(MateLevelHash, -1f);
            }
        }

        /// <summary>
        /// Picks the tamed, living animal in partner range with the highest care level, then most
        /// stars, then the nearest one.
        /// </summary>
        private static Character BestMate(Procreation procreation, bool readyOnly)
        {
            var self = procreation.m_character;
            if (self == null) return null;
            // Instances carry a "(Clone)" suffix, so the prefab name, either the separate
            // partner's or its own, gets it appended for comparison.
            var wanted = (procreation.m_seperatePartner != null ? procreation.m_seperatePartner.name : Utils.GetPrefabName(procreation.gameObject)) + "(Clone)";
            var range = Mathf.Max(procreation.m_partnerCheckRange, 3f);
            var center = self.transform.position;
            Character best = null;
            float bestLevel = -1f;
            int bestStars = -1;
            float bestDistance = float.MaxValue;
            foreach (var baseAi in BaseAI.BaseAIInstances)
            {
                var other = baseAi != null ? baseAi.m_character : null;
                if (other == null || other == self || other.IsDead() || !other.IsTamed()) continue;
                var distance = Vector3.Distance(other.transform.position, center);
                if (distance > range || baseAi.gameObject.name != wanted) continue;
                // With readyOnly set, candidates whose Procreation reports not ready are skipped;
                // candidates without a Procreation pass.
                if (readyOnly) { var p = baseAi.GetComponent<Procreation>(); if (p != null && !p.ReadyForProcreation()) continue; }
                var level = LevelOf(other);
                var stars = other.GetLevel();
                if (level > bestLevel || (level == bestLevel && (stars > bestStars || (stars == bestStars && distance < bestDistance))))
                { best = other; bestLevel = level; bestStars = stars; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Installed as GcHooks.MateLevel. It prefers the level stored at pregnancy and otherwise
        /// falls back to the best nearby partner without the ready filter. Null leaves the decision
        /// to the caller.
        /// </summary>
        internal static float? MateLevelForBirth(Procreation parent)
        {
            if (!Enabled.Value || !BestPartner.Value || !Plugin.Module.Allowed
                || parent.m_nview == null || !parent.m_nview.IsValid()) return null;
            var wish = parent.m_nview.GetZDO().GetFloat(MateLevelHash, -1f);
            if (wish >= 0f) return wish;
            var mate = BestMate(parent, false);
            return mate != null ? (float?)LevelOf(mate) : null;
        }

        /// <summary>
        /// Appends lines to a tamed animal's hover text and returns the input unchanged when it is
        /// empty or the feature is off.
        /// </summary>
        internal static string Hover(Tameable tame, string text)
        {
            var animal = tame.m_character;
            var nview = tame.m_nview;
            if (string.IsNullOrEmpty(text) || animal == null || nview == null || !nview.IsValid()
                || !tame.IsTamed() || !Enabled.Value || !Plugin.Module.Allowed) return text;
            var ai = tame.m_monsterAI;
            if (ShowRank.Value && ai != null && tame.IsHungry())
            {
                var now = Time.time;
                // Hover runs every frame, so the rank is recomputed at most once per RankMemory
                // second.
                if (!Ranks.TryGetValue(animal, out var shown) || shown.Until <= now)
                {
                    var rivals = Rivals(animal, 2f * ai.m_consumeSearchRange * RangeFactor.Value);
                    rivals.Sort(Higher);
                    // FindIndex is 0-based, so adding 1 makes the top animal place 1.
                    Ranks[animal] = shown = new Shown { Until = now + RankMemory, Place = rivals.FindIndex(rival => rival.Animal == animal) + 1, Count = rivals.Count };
                }
                // Alone in its group, the animal gets no rank line.
                if (shown.Count > 1) text += "\n" + GcLoc.Get("gcff_hover_rank", shown.Place, shown.Count);
                if (IsWaiting(animal)) text += "\n" + GcLoc.Get("gcff_hover_waiting");
            }
            var zdo = nview.GetZDO();
            var wanted = zdo.GetFloat(MateLevelHash, -1f);
            if (wanted >= 0f && zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0 && GcKern.ModLoaded("tiere"))
                text += "\n" + GcLoc.Get("gcff_hover_mate", Mathf.FloorToInt(wanted));
            return text;
        }

        internal static void Report(Exception e)
        {
            if (reported) return;
            reported = true;
            log.LogWarning($"Futter-Reihenfolge: {e}");
        }
    }

    /// <summary>
    /// Returning false skips the game method and returns __result; on an exception, returning true
    /// lets the game's own search run.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
    internal static class FeedSearchPatch
    {
        static bool Prefix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            try
            {
                if (!FeedOrder.Handles(__instance)) return true;
                __result = FeedOrder.Find(__instance, maxRange);
                return false;
            }
            catch (Exception e) { FeedOrder.Report(e); return true; }
        }
    }

    // Versetzt den Eß-Such-Takt, damit nicht alle Tiere deiner Zucht im selben Takt suchen.
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class FeedStaggerPatch
    {
        /// <summary>
        /// The timer starts at a random point in [0, interval).
        /// </summary>
        static void Postfix(MonsterAI __instance) =>
            __instance.m_consumeSearchTimer = UnityEngine.Random.Range(0f, __instance.m_consumeSearchInterval);
    }

    // Hat das Tier das Futter gefressen, wartet es nicht länger auf Ranghöhere.
    [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
    internal static class FeedEatenPatch
    {
        static void Postfix(Tameable __instance) => FeedOrder.StopWaiting(__instance.m_character);
    }

    // Merkt sich, mit wessen Anpaarung das Junge angesetzt wird; die Paarung selbst bleibt Valheims.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class FeedMatePatch
    {
        /// <summary>
        /// __state carries the pregnancy state from before Procreate to the Postfix; it stays false
        /// if the check throws.
        /// </summary>
        static void Prefix(Procreation __instance, out bool __state)
        {
            __state = false;
            try { __state = FeedOrder.PregnantBefore(__instance); }
            catch (Exception e) { FeedOrder.Report(e); }
        }

        static void Postfix(Procreation __instance, bool __state)
        {
            try { FeedOrder.AfterProcreate(__instance, __state); }
            catch (Exception e) { FeedOrder.Report(e); }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class FeedHoverPatch
    {
        static void Postfix(Tameable __instance, ref string __result)
        {
            try { __result = FeedOrder.Hover(__instance, __result); }
            catch (Exception e) { FeedOrder.Report(e); }
        }
    }

    /// <summary>
    /// Jotunn and the kern module are required, tiere is optional, and every peer must run a
    /// matching minor version.
    /// </summary>
    [BepInPlugin("sollavex.gc.futterfolge", "GC_Futterfolge", "1.11.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.tiere", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module = null!;

        private void Awake()
        {
            // Module is set first because Handles and other members read Plugin.Module.Allowed.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            FeedOrder.Init(Config, Logger);
            // Runs after Init so that the entries it works on are already bound.
            Module.TakeOverOldSettings();
            Module.IsOn = () => FeedOrder.Enabled.Value;
            GcMod.PatchAll(new Harmony("sollavex.gc.futterfolge"));
            // Connects the birth-time partner level to the shared hook.
            GcHooks.MateLevel = FeedOrder.MateLevelForBirth;
            // Builds the menu. The number arguments are the step sizes for range and wait, and the
            // partner entry takes a lambda that checks whether the tiere module is loaded.
            Module.MenuGroup(key => GcLoc.Get("gcff_" + key), null!)
                .Main("enabled", FeedOrder.Enabled, null, "", null, 0)
                .Sub("range", FeedOrder.RangeFactor, 0.25, " ×", null, "")
                .Sub("wait", FeedOrder.WaitSeconds, 10, " s", null, "")
                .Sub("pregnant", FeedOrder.PregnantLast, 0, "", null, "")
                .Sub("partner", FeedOrder.BestPartner, 0, "", null, "", () => GcKern.ModLoaded("tiere"))
                .Sub("wild", FeedOrder.Wild, 0, "", null, "")
                .Sub("rank", FeedOrder.ShowRank, 0, "", null, "");
        }
    }
}
