/*
 * Applies the species-specific powers of bonded, tamed animals to movement, combat, healing,
 * foraging and breeding. A per-frame Tick on each client handles the local player's own links: it
 * publishes each held animal's wisdom and reap values to the animal's ZDO, then applies pack
 * peace, fire immunity, forage and bear taunts, and finally restores lapsed fire settings and
 * publishes the player's peace flag. Other code calls the remaining methods from damage, death,
 * leash-pull and procreation paths. Static collections carry state between calls: saved fire
 * tolerance, a peace-holder list rescanned about once a second, cached knot bonds, and a fate
 * grace window plus a pending guardian that Fate sets during a hit and ResolveFate consumes on the
 * next Tick. BeforeProcreate and AfterProcreate must bracket one procreation step and pass a
 * Breeding value between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash
{
    // Character-actuated bond effects: the Anchor holder's forced travel, pack peace, wisdom, reap,
    // carrying, fire immunity, forage, shared guard, antlers, kinship, fate and fertility.
    internal static class LeashUniqueEffects
    {
        /// <summary>
        /// ZDO float keys that Publish writes on the animal's owner and that Wisdom, WisdomFor and
        /// Reap read on any client. Both hold values clamped to 0..WisdomMax.
        /// </summary>
        internal static readonly int WisdomHash = "gc_leash_wisdom".GetStableHashCode();
        internal static readonly int ReapHash = "gc_leash_reap".GetStableHashCode();
        /// <summary>
        /// The peace flag is a bool on the player's ZDO. The provoked value is a network-time
        /// expiry in ticks on the wolf's ZDO. The twin value is an int flag marking a twin
        /// pregnancy. The haste value holds the pregnancy stamp that has already been shortened.
        /// </summary>
        private static readonly int PeaceHash = "gc_leash_packpeace".GetStableHashCode();
        private static readonly int ProvokedHash = "gc_leash_provoked".GetStableHashCode();
        private static readonly int TwinHash = "gc_leash_twin".GetStableHashCode();
        private static readonly int HasteHash = "gc_leash_haste".GetStableHashCode();
        /// <summary>
        /// Compared against the ZDO prefab in IsWildWolf, so both adult wolves and cubs count.
        /// </summary>
        private static readonly int WolfPrefab = "Wolf".GetStableHashCode();
        private static readonly int WolfCubPrefab = "Wolf_cub".GetStableHashCode();
        /// <summary>
        /// Key in the player's m_customData whose value is the end of the fate cooldown, in network
        /// seconds, stored as a string.
        /// </summary>
        private const string FateKey = "gc_leash_fate";
        private const string BearGuardRpc = "GC_LeashBearGuard";
        /// <summary>
        /// Compared with the result of LeashMagic.LeashSpecies to decide which species power
        /// applies.
        /// </summary>
        private const string Wolf = "Wolf";
        private const string Boar = "Boar";
        private const string Lox = "Lox";
        private const string Asksvin = "Asksvin";
        private const string Bear = "Bjorn";
        private const string Moose = "Moose";
        /// <summary>
        /// Fetch counts a hitch as stuck when its distance has not shrunk by 0.5 within 4 seconds.
        /// </summary>
        private const float StuckSeconds = 4f;
        private const float StuckProgress = 0.5f;
        /// <summary>
        /// Added to the animal's reach in FetchSpot and subtracted from SlipFrom in Fetch.
        /// </summary>
        private const float SlipMargin = 1.5f;
        private const float FetchPause = 3f;
        /// <summary>
        /// A companion guards only within 15 m, and all guard shares together are capped at 75
        /// percent.
        /// </summary>
        private const float GuardRange = 15f;
        private const float GuardCap = 75f;
        /// <summary>
        /// The fate cooldown of 600 is in network seconds. The one-second grace is measured in
        /// local Time.time.
        /// </summary>
        private const float FateRange = 30f;
        private const float FateFaint = 30f;
        private const double FateCooldown = 600d;
        private const float FateGrace = 1f;
        private const float PeaceRange = 30f;
        private const double ProvokedSeconds = 60d;
        private const float BearGuardInterval = 2f;
        /// <summary>
        /// Serves as the 100-percent base for wisdom, reap, guard and fertility. WisdomFactorMax
        /// equals the largest value Wisdom can return: 1 + 100/100 = 2.
        /// </summary>
        private const float WisdomMax = 100f;
        internal const float WisdomFactorMax = 2f;
        /// <summary>
        /// OriginalTolerate holds each animal's m_tolerateFire from before it was first
        /// fireproofed. FireproofNow lists the animals fireproofed this tick. Restore is a scratch
        /// list used by RestoreFireproof.
        /// </summary>
        private static readonly Dictionary<Character, bool> OriginalTolerate = new Dictionary<Character, bool>();
        private static readonly HashSet<Character> FireproofNow = new HashSet<Character>();
        private static readonly List<Character> Restore = new List<Character>();
        /// <summary>
        /// Item prefab names that Forage may drop, chosen by the biome the boar stands in.
        /// </summary>
        private static readonly string[] MeadowFinds = { "Mushroom", "Raspberry", "Dandelion" };
        private static readonly string[] ForestFinds = { "Mushroom", "MushroomYellow", "Blueberries", "Thistle" };
        private static readonly string[] SwampFinds = { "MushroomYellow", "Thistle" };
        private static readonly string[] MountainFinds = { "MushroomBlue" };
        private static readonly string[] PlainsFinds = { "Cloudberry" };
        private static readonly string[] MistFinds = { "MushroomJotunPuffs", "MushroomMagecap" };
        private static readonly string[] AshFinds = { "MushroomSmokePuff", "Vineberry", "Fiddleheadfern" };
        /// <summary>
        /// Nearby and Guards are reusable scratch lists, so no per-call allocation is needed.
        /// PeaceHolders is rebuilt by ScanPeace.
        /// </summary>
        private static readonly List<Character> Nearby = new List<Character>();
        private static readonly List<Player> PeaceHolders = new List<Player>();
        private static readonly List<(Character target, float weight)> Guards = new List<(Character, float)>();
        /// <summary>
        /// Offsets from the holder's facing, tried in this order: directly behind first, then
        /// fanning out to the sides, with straight ahead last.
        /// </summary>
        private static readonly float[] FetchAngles = { 180f, 135f, -135f, 90f, -90f, 45f, -45f, 0f };
        // Bonds of tied animals, read once per knot revision instead of per tick.
        private static readonly Dictionary<string, (uint revision, BondStats bond)> KnotBonds =
            new Dictionary<string, (uint, BondStats)>();
        /// <summary>
        /// The Time.time at which PeaceActive rescans. Setting it to 0 forces a rescan on the next
        /// read.
        /// </summary>
        private static float nextPeaceScan;
        // Short cover for the holder after a guardian averted a lethal blow.
        private static float fateGraceUntil;
        /// <summary>
        /// Set by Fate during a hit and consumed by ResolveFate on the next Tick. fateCleanse asks
        /// that tick to strip harmful effects from the holder.
        /// </summary>
        private static Character fateAnimal;
        private static bool fateCleanse;
        /// <summary>
        /// Built lazily on the first FetchSpot call.
        /// </summary>
        private static int blockMask;

        /// <summary>
        /// Must run before Taunt can route requests to other clients. Nothing is registered while
        /// no routed RPC instance exists.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance?.Register<ZDOID, ZDOID, ZDOID>(BearGuardRpc, RPC_BearGuard);
        }

        /// <summary>
        /// Clears the shared state so no peace holders, fireproof records, cached bonds or pending
        /// fate carry over. blockMask is kept.
        /// </summary>
        internal static void Reset()
        {
            KnotBonds.Clear();
            PeaceHolders.Clear();
            nextPeaceScan = 0f;
            OriginalTolerate.Clear();
            FireproofNow.Clear();
            fateAnimal = null;
            fateCleanse = false;
            fateGraceUntil = 0f;
        }

        // Every frame: resolve fate, then run the local holder's pack-peace, fire, forage and bear guard.
        internal static void Tick()
        {
            var local = Player.m_localPlayer;
            // Runs first, so a guardian picked during the previous frame's hit faints and the
            // cleanse applies even when the player holds no links.
            ResolveFate(local);
            // Becomes true only if some held wolf has pack peace. Otherwise PublishPeace clears
            // the player's flag this frame.
            var peace = false;
            if (local != null && Links.Active.Count > 0)
            {
                var now = Time.time;
                foreach (var link in Links.Active)
                {
                    // Only links held by the local player with a valid view are handled here.
                    // Other players' links are handled by their own clients.
                    if (link.Holder != local || link.Animal == null || link.View == null || !link.View.IsValid())
                        continue;
                    var bond = link.Bond;
                    // The animal's view writes its bond onto its ZDO, where every client reads it again:
                    // the auras and the reap bonus work for nearby guests and spectators as well.
                    Publish(link.View, bond);
                    var animal = link.Animal;
                    // This skip comes after Publish, so travelling, dead or power-less animals
                    // still keep their ZDO values current.
                    if (link.Traveling || !bond.UniqueAnimalAny || animal.IsDead())
                        continue;
                    var species = LeashMagic.LeashSpecies(animal);
                    if (bond.PackPeace && species == Wolf)
                        peace = true;
                    // Fire immunity is applied only where this client owns the animal's view.
                    if (bond.FireWalker && species == Asksvin && link.View.IsOwner())
                        Fireproof(animal);
                    if (bond.Forage > 0f && species == Boar)
                        Forage(link);
                    // Throttled per link to one taunt every 2 seconds. A fainted bear does not
                    // taunt.
                    if (bond.BearGuard > 0f && species == Bear && now >= link.NextBearGuard && !Bonds.IsFainted(animal))
                    {
                        link.NextBearGuard = now + BearGuardInterval;
                        Taunt(local, animal, bond.BearGuard);
                    }
                }
            }

            // After the loop, any animal that was not fireproofed this frame gets its original
            // fire setting back.
            RestoreFireproof();
            PublishPeace(local, peace);
        }

        private static void Publish(ZNetView view, BondStats bond)
        {
            // Only the owner writes, so clients never compete over the same ZDO values.
            if (!view.IsOwner()) return;
            var zdo = view.GetZDO();
            Write(zdo, WisdomHash, Mathf.Clamp(bond.Wisdom, 0f, WisdomMax));
            Write(zdo, ReapHash, Mathf.Clamp(bond.Reap, 0f, WisdomMax));
        }

        private static void Write(ZDO zdo, int hash, float value)
        {
            // Writes only when the stored value differs by more than 0.01. For example, a stored
            // 50 and a new 50.005 cause no write, so tiny float drift does not update the ZDO
            // every frame.
            if (Mathf.Abs(zdo.GetFloat(hash, 0f) - value) > 0.01f) zdo.Set(hash, value);
        }

        internal static void ClearAnimal(ZDO zdo)
        {
            // Zeroing both values makes Reap do nothing and lets the wisdom value fall back for
            // this animal.
            Write(zdo, WisdomHash, 0f);
            Write(zdo, ReapHash, 0f);
        }

        // The kinship bonus applies only to the bond's own kin species.
        internal static float Kin(BondStats bond, Character animal)
        {
            // An empty KinSpecies never matches. For example, KinSpecies "Boar" with KinBonus 20
            // gives 20 on a boar and 0 on a wolf.
            return bond.KinBonus > 0f && bond.KinSpecies.Length > 0 &&
                   LeashMagic.LeashSpecies(animal) == bond.KinSpecies
                ? bond.KinBonus
                : 0f;
        }

        internal static float Carry(Character animal, BondStats bond)
        {
            // Only a Lox gets the carrier bonus. Any other species returns 0.
            return bond.Carrier > 0f && LeashMagic.LeashSpecies(animal) == Lox ? bond.Carrier : 0f;
        }

        internal static bool FireWalker(BondStats bond, Character animal)
        {
            return bond.FireWalker && LeashMagic.LeashSpecies(animal) == Asksvin;
        }

        // The bond grants fire immunity while it is worn, and the original setting is restored
        // the moment it leaves.
        private static void Fireproof(Character animal)
        {
            // Recorded only once, so later frames cannot overwrite the true original value with
            // the forced true.
            if (!OriginalTolerate.ContainsKey(animal)) OriginalTolerate[animal] = animal.m_tolerateFire;
            animal.m_tolerateFire = true;
            FireproofNow.Add(animal);
            var se = animal.GetSEMan();
            // Also puts out any burning the animal already has.
            if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning))
                se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        }

        private static void RestoreFireproof()
        {
            // Fast path: with nothing recorded there is nothing to restore.
            if (OriginalTolerate.Count == 0)
            {
                FireproofNow.Clear();
                return;
            }

            Restore.Clear();
            foreach (var entry in OriginalTolerate)
            {
                // Destroyed Unity objects compare equal to null, so their entries are collected as
                // well. The removals happen in a second loop because a dictionary cannot change
                // while it is enumerated.
                if (entry.Key == null || !FireproofNow.Contains(entry.Key)) Restore.Add(entry.Key);
            }

            foreach (var animal in Restore)
            {
                // A destroyed animal is not written to, but its entry is still removed.
                if (animal != null && OriginalTolerate.TryGetValue(animal, out var tolerate))
                    animal.m_tolerateFire = tolerate;
                OriginalTolerate.Remove(animal);
            }

            // Cleared so that each animal must be fireproofed again next Tick to stay protected.
            FireproofNow.Clear();
        }

        // Antlers: a bonded moose's hits on wild foes can stagger, with a chance from its bond capped at 75 percent.
        internal static void Antlers(Character victim, HitData hit)
        {
            // Only wild, living, non-boss victims can be staggered this way.
            if (hit == null || Bonds.Animals.Count == 0 || victim.IsPlayer() || victim.IsTamed() || victim.IsBoss() ||
                victim.IsDead())
                return;
            var attacker = hit.GetAttacker();
            // The attacker must be a bonded animal with an antlers value, and the hit must do
            // damage.
            if (attacker == null || attacker == victim || !Bonds.TryGet(attacker, out var bond) ||
                bond.Antlers <= 0f || hit.GetTotalDamage() <= 0f)
                return;
            // For example, Antlers 40 gives a 40 percent chance, while Antlers 90 is capped at 75
            // percent. On success the stagger multiplier is raised to at least 100.
            if (LeashMagic.LeashSpecies(attacker) == Moose && UnityEngine.Random.value * 100f <
                Mathf.Min(bond.Antlers, 75f))
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
        }

        private static string[] FindsIn(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return MeadowFinds;
                case Heightmap.Biome.BlackForest: return ForestFinds;
                case Heightmap.Biome.Swamp: return SwampFinds;
                case Heightmap.Biome.Mountain: return MountainFinds;
                case Heightmap.Biome.Plains: return PlainsFinds;
                case Heightmap.Biome.Mistlands: return MistFinds;
                case Heightmap.Biome.AshLands: return AshFinds;
                // An unlisted biome yields an empty table. Forage then drops nothing but still
                // uses up the interval.
                default: return Array.Empty<string>();
            }
        }

        // A tamed boar's dig turns up one wild food per interval, popping up beside it.
        private static void Forage(Link link)
        {
            // No digging while the animal is ridden, sent somewhere, chasing a target, or while
            // the holder stands still.
            if (link.Ridden || link.GoTo.HasValue || !Behaviour.Moving(link.Holder) ||
                link.Ai != null && link.Ai.m_targetCreature != null)
                return;
            // bond.Forage is the interval in seconds. Time spent while the conditions above fail
            // does not count.
            link.ForageTime += Time.deltaTime;
            if (link.ForageTime < link.Bond.Forage)
                return;
            var position = link.Animal.transform.position;
            if (EffectArea.IsPointInsideArea(position, EffectArea.Type.PlayerBase) != null)
            {
                // Inside a player base the timer is held at the threshold, so a find drops as soon
                // as the boar leaves.
                link.ForageTime = link.Bond.Forage;
                return;
            }

            // Reset before the null checks, so a missing world generator or item database still
            // uses up the interval.
            link.ForageTime = 0f;
            if (WorldGenerator.instance == null || ObjectDB.instance == null) return;
            var finds = FindsIn(WorldGenerator.instance.GetBiome(position));
            var prefab = finds.Length > 0 ? ObjectDB.instance.GetItemPrefab(finds[UnityEngine.Random.Range(0, finds.Length)]) : null;
            if (prefab == null) return;
            // Spawned 0.6 above the boar with a random yaw, then given an upward velocity of 3 so
            // it pops out.
            var item = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.6f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var drop = item.GetComponent<ItemDrop>();
            // Sets up the newly created drop through the game's own item-drop initialisation.
            if (drop != null) ItemDrop.OnCreateNew(drop);
            var body = item.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = Vector3.up * 3f;
        }

        // A tamed bear shoulders wild enemies onto itself: within its radius around the holder, each free
        // hostile is made to stalk and strike the bear. Each enemy is owned by exactly one client, so the
        // write is local when we own it and otherwise routed to the owner.
        private static void Taunt(Player holder, Character bear, float radius)
        {
            // The search is centred on the holder, not the bear, with the bond's value as its
            // radius.
            Nearby.Clear();
            Character.GetCharactersInRange(holder.transform.position, radius, Nearby);
            foreach (var character in Nearby)
            {
                if (character == null || character == bear || character.IsPlayer() || character.IsTamed() ||
                    character.IsDead() || character.IsBoss())
                    continue;
                // Only monsters that already have a target are considered. Redirect further
                // requires that target to be the holder.
                if (!(character.GetBaseAI() is MonsterAI ai) || !ai.HaveTarget())
                    continue;
                var view = character.m_nview;
                if (view == null || !view.IsValid() || !BaseAI.IsEnemy(character, bear))
                    continue;
                // An owner id of 0 means no client simulates the enemy, so no request is sent.
                if (view.IsOwner())
                    Redirect(character, holder, bear);
                else if (ZRoutedRpc.instance != null && view.GetZDO().GetOwner() != 0L)
                    ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), BearGuardRpc,
                        view.GetZDO().m_uid, holder.GetZDOID(), bear.GetZDOID());
            }
        }

        // Owner-only: re-aim the enemy's existing chase from the holder onto the bear, and keep the commit.
        private static void RPC_BearGuard(long sender, ZDOID enemyId, ZDOID holderId, ZDOID bearId)
        {
            // If any of the three objects is not loaded on this client, the request is dropped.
            var scene = ZNetScene.instance;
            var enemy = scene != null ? scene.FindInstance(enemyId) : null;
            var holderObject = scene != null ? scene.FindInstance(holderId) : null;
            var bearObject = scene != null ? scene.FindInstance(bearId) : null;
            if (enemy == null || holderObject == null || bearObject == null)
                return;
            var character = enemy.GetComponent<Character>();
            var holder = holderObject.GetComponent<Character>();
            var bear = bearObject.GetComponent<Character>();
            if (character != null && holder != null && bear != null)
                Redirect(character, holder, bear);
        }

        // Must run on the enemy's owning client. Only an untouched chase of the holder is transferred, by
        // mutating the target fields read at decision time.
        private static void Redirect(Character enemy, Character holder, Character bear)
        {
            var view = enemy.m_nview;
            // Ownership and the holder target are checked again, because a routed request can
            // arrive after either has changed. The bear must also still be alive, tamed and
            // conscious.
            if (view == null || !view.IsValid() || !view.IsOwner() || enemy.IsBoss() || enemy.IsDead() ||
                !(enemy.GetBaseAI() is MonsterAI ai) || ai.m_targetCreature != holder ||
                bear.IsDead() || !bear.IsTamed() || Bonds.IsFainted(bear) || !BaseAI.IsEnemy(enemy, bear))
                return;
            ai.m_targetCreature = bear;
            // Clearing the static target and pointing the last known position at the bear lets the
            // chase continue toward the bear.
            ai.m_targetStatic = null;
            ai.m_lastKnownTargetPos = bear.transform.position;
            ai.m_beenAtLastPos = false;
            // Resetting the sensing timer stops the AI from treating the new target as long
            // unseen.
            ai.m_timeSinceSensedTargetCreature = 0f;
            // Holds the next target re-evaluation at least 2.5 seconds away, so the AI does not
            // switch straight back.
            ai.m_updateTargetTimer = Mathf.Max(ai.m_updateTargetTimer, 2.5f);
            // Syncs the new target id.
            ai.SetTargetInfo(bear.GetZDOID());
        }

        internal static bool PeaceActive
        {
            get
            {
                // The scan is lazy: it runs only when someone reads the flag and at least a second
                // has passed.
                if (Time.time >= nextPeaceScan) ScanPeace();
                return PeaceHolders.Count > 0;
            }
        }

        // Peace holders are discovered through their synced pack-peace flag, refreshed about once a second.
        private static void ScanPeace()
        {
            nextPeaceScan = Time.time + 1f;
            PeaceHolders.Clear();
            foreach (var player in Player.GetAllPlayers())
            {
                var view = player != null ? player.m_nview : null;
                // Each player's flag comes from that player's own client through PublishPeace, so
                // remote peace holders are found too.
                if (view != null && view.IsValid() && view.GetZDO().GetBool(PeaceHash))
                    PeaceHolders.Add(player);
            }
        }

        private static void PublishPeace(Player local, bool peace)
        {
            var view = local != null ? local.m_nview : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetBool(PeaceHash) != peace)
            {
                zdo.Set(PeaceHash, peace);
                // Forces the next PeaceActive read to rescan, so the local change shows
                // immediately instead of up to a second later.
                nextPeaceScan = 0f;
            }
        }

        // True while this character is a wild wolf within 30 m of a peace holder (or its tamed animal).
        // Unless evenProvoked is set, a wolf that was recently hit is no longer covered.
        internal static bool Peaceful(Character wolf, Character other, bool evenProvoked = false)
        {
            if (!IsWildWolf(wolf))
                return false;
            var holder = PeaceHolderOf(other);
            // Compares squared distances: 30 m becomes 900.
            if (holder == null || (wolf.transform.position - holder.transform.position).sqrMagnitude > PeaceRange * PeaceRange)
                return false;
            // Provoke passes evenProvoked as true, so a wolf that is already provoked can have its
            // expiry extended by further hits.
            return evenProvoked || !Provoked(wolf);
        }

        private static bool IsWildWolf(Character character)
        {
            if (character == null || character.IsPlayer() || character.IsTamed())
                return false;
            var view = character.m_nview;
            if (view == null || !view.IsValid())
                return false;
            var prefab = view.GetZDO().GetPrefab();
            // Matching is done by prefab hash, not species name, so only the wolf and wolf cub
            // prefabs count.
            return prefab == WolfPrefab || prefab == WolfCubPrefab;
        }

        // A player counts when it is a peace holder itself; a tamed animal resolves its holder through the
        // synced holder session, or the illusion session for a travelling clone.
        private static Player PeaceHolderOf(Character character)
        {
            if (character == null)
                return null;
            // A player counts only if the last scan found the peace flag on that player.
            if (character is Player player)
                return PeaceHolders.Contains(player) ? player : null;
            if (!character.IsTamed())
                return null;
            var view = character.m_nview;
            if (view == null || !view.IsValid())
                return null;
            var zdo = view.GetZDO();
            var session = zdo.GetLong(Plugin.HolderHash, 0L);
            // The holder session is tried first. The illusion session is the fallback, and a zero
            // for both means the animal has no holder.
            if (session == 0L) session = zdo.GetLong(Illusions.IllusionHash, 0L);
            if (session == 0L) return null;
            foreach (var holder in PeaceHolders)
                if (holder != null && Links.Session(holder) == session) return holder;
            return null;
        }

        private static bool Provoked(Character wolf)
        {
            // Zero means the wolf was never provoked. Otherwise the value is the network-time tick
            // at which provocation ends.
            var ticks = wolf.m_nview.GetZDO().GetLong(ProvokedHash, 0L);
            return ticks != 0L && ZNet.instance != null && ZNet.instance.GetTime().Ticks < ticks;
        }

        // Owner-only: a hit on a charmed wolf is recorded with a short expiry.
        internal static void Provoke(Character victim, HitData hit)
        {
            var view = victim.m_nview;
            // Only the wolf's owner writes the expiry, and only for a wild wolf.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || !IsWildWolf(victim))
                return;
            var attacker = hit.GetAttacker();
            // Recorded only when the attacker is covered by peace, with an expiry 60 seconds after
            // the current network time.
            if (attacker != null && Peaceful(victim, attacker, true))
                view.GetZDO().Set(ProvokedHash, ZNet.instance.GetTime().AddSeconds(ProvokedSeconds).Ticks);
        }

        internal static float Wisdom(ZDO zdo)
        {
            // An unheld animal, or a missing ZDO, returns the neutral factor 1.
            if (zdo == null || zdo.GetLong(Plugin.HolderHash, 0L) == 0L)
                return 1f;
            // Maps 0..100 onto 1..2. For example, a stored wisdom of 40 gives 1.4.
            return 1f + Mathf.Clamp(zdo.GetFloat(WisdomHash, 0f), 0f, WisdomMax) / WisdomMax;
        }

        internal static float WisdomFor(ZDO zdo, long session)
        {
            // Applies wisdom only when the animal is held by the given session. Any other holder
            // gets 1.
            return zdo != null && session != 0L && zdo.GetLong(Plugin.HolderHash, 0L) == session
                ? Wisdom(zdo)
                : 1f;
        }

        // On the victim's owner, once a tamed animal made the kill: its reap share heals the holder and,
        // twice over, the animal itself.
        internal static void Reap(Character victim)
        {
            var view = victim.m_nview;
            // Runs only for a wild victim whose view this client owns, so the heal happens once.
            if (victim.IsPlayer() || victim.IsTamed() || view == null || !view.IsValid() || !view.IsOwner())
                return;
            var attacker = victim.m_lastHit?.GetAttacker();
            var attackerView = attacker != null ? attacker.m_nview : null;
            // The killer must be a living, tamed, non-player animal with a valid view.
            if (attacker == null || attackerView == null || !attackerView.IsValid() ||
                attacker.IsPlayer() || !attacker.IsTamed() || attacker.IsDead())
                return;
            var zdo = attackerView.GetZDO();
            var holderSession = zdo.GetLong(Plugin.HolderHash, 0L);
            var reap = Mathf.Clamp(zdo.GetFloat(ReapHash, 0f), 0f, WisdomMax);
            if (holderSession == 0L || reap <= 0f)
                return;
            // The holder heals reap percent of their max health, and the animal heals twice that
            // percent of its own. For example, reap 10 heals 20 on a 200-health holder and 100 on
            // a 500-health animal.
            var holder = Links.FindBySession(holderSession);
            if (holder != null && !holder.IsDead())
                holder.Heal(holder.GetMaxHealth() * reap / WisdomMax);
            attacker.Heal(attacker.GetMaxHealth() * 2f * reap / WisdomMax);
        }

        // Owner-only, for a hit that was neither dodged nor blocked: companions within 15 m take a share
        // of the holder's wound, their shares summing to at most 75 percent across all of them.
        internal static void Guard(Player player, HitData hit)
        {
            var view = player.m_nview;
            // A hit that is dodged while invincible, or blocked, gets no guard. Dead, teleporting,
            // cutscene and debug-flying players are also skipped.
            if (view == null || !view.IsValid() || !view.IsOwner() || player.IsDead() || player.GetHealth() <= 0f ||
                player.IsTeleporting() || player.InCutscene() || player.IsDebugFlying() ||
                (hit.m_dodgeable && player.IsDodgeInvincible()) || (hit.m_blockable && player.IsBlocking()))
                return;
            var attacker = hit.GetAttacker();
            // Only non-player attackers that deal damage count.
            if (attacker == null || attacker == player || attacker.IsPlayer() || hit.GetTotalDamage() <= 0f)
                return;
            Guards.Clear();
            var placed = 0f;
            var position = player.transform.position;
            foreach (var link in Links.Active)
            {
                // Shares are handed out in the order of Links.Active. Once 75 has been placed, no
                // more companions are added.
                if (placed >= GuardCap || link.Holder != player || link.Traveling || link.Animal == null ||
                    link.Animal == attacker || link.Bond.Guard <= 0f)
                    continue;
                var animal = link.Animal;
                if (animal.IsDead() || animal.GetHealth() <= 0f || Bonds.IsFainted(animal) ||
                    (animal.transform.position - position).sqrMagnitude > GuardRange * GuardRange)
                    continue;
                // For example, guard values of 40 and 50 become shares of 40 and 35, summing to
                // 75. A third companion would get nothing.
                var weight = Mathf.Min(link.Bond.Guard, GuardCap - placed);
                Guards.Add((animal, weight));
                placed += weight;
            }

            if (Guards.Count == 0) return;
            // The holder herself takes only what the pointed shares leave unanswered.
            foreach (var (target, weight) in Guards)
            {
                // Each share is a clone of the hit scaled to weight percent of its damage.
                var share = hit.Clone();
                Scale(share, weight / WisdomMax);
                // Removes push, status effects, blocking, dodging, backstab, life return, eitr and
                // the hit collider, and caps stagger at 1, so the companion takes plain damage
                // only.
                share.m_damage.m_nonPlayer = 0f;
                share.m_point = target.GetCenterPoint();
                share.m_pushForce = 0f;
                share.m_staggerMultiplier = Mathf.Min(share.m_staggerMultiplier, 1f);
                share.m_statusEffectHash = 0;
                share.m_blockable = false;
                share.m_dodgeable = false;
                share.m_backstabBonus = 1f;
                share.m_healthReturn = 0f;
                share.m_eitrAdd = 0f;
                share.m_hitCollider = null;
                target.Damage(share);
            }

            // The holder keeps the rest. In the 75 example the hit is scaled by 1 - 0.75 = 0.25.
            Scale(hit, 1f - placed / WisdomMax);
        }

        // Scales both the percentage modifiers and the raw values the game applies afterwards.
        private static void Scale(HitData hit, float factor)
        {
            // Some damage values are stored apart from the typed damages, so they are multiplied
            // here as well.
            hit.ApplyModifier(factor);
            hit.m_damage.m_damage *= factor;
            hit.m_damage.m_nonPlayer *= factor;
        }

        // Owner-only, before a lethal hit lands: the nearest guardian within 30 m averts it once every ten
        // minutes, and for a second afterwards further lethal hits are averted as well.
        internal static bool Fate(Player player, HitData hit)
        {
            var grace = Time.time < fateGraceUntil;
            // Without a grace window or any active link there is nothing to check.
            if (!grace && Links.Active.Count == 0) return false;
            var view = player.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner() || player.IsDead() || player.InGodMode() ||
                player.InGhostMode() || player.IsDebugFlying())
                return false;
            // Works on a clone with the local damage-taken rate applied, to estimate what would
            // land without changing the real hit.
            var damage = hit.Clone();
            damage.ApplyModifier(Game.m_localDamgeTakenRate);
            var incoming = damage.GetTotalDamage();
            var health = player.GetHealth();
            // Only lethal hits qualify. For example, at 30 health a hit of 35 is averted, while a
            // hit of 25 is not.
            if (incoming <= 0.1f || health <= 0f || health - incoming > 0f) return false;
            // During the grace window the hit is averted with no cooldown and no further faint,
            // but the holder is still cleansed.
            if (grace)
            {
                fateCleanse = true;
                return true;
            }

            Link nearest = null;
            // Starts at 900 (30 m squared), so only animals within 30 m qualify, and each closer
            // one narrows the search.
            var distance = FateRange * FateRange;
            foreach (var link in Links.Active)
            {
                if (link.Holder != player || link.Traveling || link.Ridden || link.Animal == null ||
                    !link.Bond.Fate)
                    continue;
                var animal = link.Animal;
                if (animal.IsDead() || animal.GetHealth() <= 0f || Bonds.IsFainted(animal))
                    continue;
                var sqr = (animal.transform.position - player.transform.position).sqrMagnitude;
                if (sqr > distance) continue;
                distance = sqr;
                nearest = link;
            }

            // The cooldown is checked only after a guardian is found, so a lethal hit with no
            // guardian nearby leaves it untouched.
            if (nearest == null || !FateReady(player)) return false;
            SetFateCooldown(player);
            fateGraceUntil = Time.time + FateGrace;
            // The fainting itself is deferred to ResolveFate on the next Tick.
            fateAnimal = nearest.Animal;
            fateCleanse = true;
            return true;
        }

        private static bool FateReady(Player player)
        {
            // Without a network instance or custom data, fate is not ready.
            if (ZNet.instance == null || player.m_customData == null) return false;
            if (!player.m_customData.TryGetValue(FateKey, out var raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var until))
                return true;
            var now = ZNet.instance.GetTimeSeconds();
            // For example, with now at 1000, a stamp of 1500 is not ready. A stamp of 2000 lies
            // more than 601 seconds ahead, farther than SetFateCooldown can write, so it counts as
            // ready.
            return now >= until || until > now + FateCooldown + 1d;
        }

        private static void SetFateCooldown(Player player)
        {
            // Stored as whole seconds in the invariant culture, which FateReady parses back.
            if (ZNet.instance != null && player.m_customData != null)
                player.m_customData[FateKey] = (ZNet.instance.GetTimeSeconds() + FateCooldown).ToString(
                    "0", CultureInfo.InvariantCulture);
        }

        // Every frame on the local player: faints the guardian that averted a lethal hit and announces it,
        // then clears burning, poison and spirit from the holder.
        private static void ResolveFate(Player local)
        {
            // Taken and cleared at once, so each averted hit faints its guardian only once.
            var animal = fateAnimal;
            fateAnimal = null;
            // Bonds.FaintFor must report success before the message and the fainted notice appear.
            if (animal != null && !animal.IsDead() && Bonds.FaintFor(animal, FateFaint) && local != null)
            {
                local.Message(MessageHud.MessageType.Center, GcLoc.Get("gc_me_fate"));
                Gc.TopLeft(GcLoc.Get("gcls_fainted", animal.GetHoverName()));
            }

            // Cleared once handled, so the cleanse runs once per averted hit.
            if (!fateCleanse || local == null) return;
            fateCleanse = false;
            var se = local.GetSEMan();
            if (se == null) return;
            se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            se.RemoveStatusEffect(SEMan.s_statusEffectSpirit, true);
        }

        // The Anchor: rush a wedged hitch to the holder's own feet (throttled, pauses under aggro),
        // then tell the caller whether the linear pull still runs this frame.
        internal static bool Fetch(Link link, float distance)
        {
            // Within DragFrom the hitch is fine: the stuck timer is cleared and the normal pull
            // stays.
            if (distance <= link.DragFrom)
            {
                link.StuckSince = -1f;
                return false;
            }

            var now = Time.time;
            var engaged = link.Ai != null && link.Ai.m_targetCreature != null;
            // The stuck timer restarts when it is unset, while the animal is fighting, or when the
            // distance has improved by more than 0.5. For example, with StuckAt 20, a distance of
            // 19.4 restarts it, while 19.6 keeps it counting.
            if (link.StuckSince < 0f || engaged || distance < link.StuckAt - StuckProgress)
            {
                link.StuckSince = now;
                link.StuckAt = distance;
            }

            // A fetch needs the animal to be beyond SlipFrom minus 1.5, or stuck for 4 seconds,
            // and the throttle to have passed.
            if ((distance <= link.SlipFrom - SlipMargin && now - link.StuckSince < StuckSeconds) || now < link.NextFetch)
                return false;
            var animal = link.Animal;
            if (animal.IsDead() || Bonds.IsFainted(animal) || animal.HaveRider()) return false;
            // Set before the search, so a failed search retries after a second. A successful jump
            // extends the wait to 3 seconds.
            link.NextFetch = now + 1f;
            if (!FetchSpot(link.Holder, animal, out var spot)) return false;
            Jump(link, spot);
            link.NextFetch = now + FetchPause;
            link.StuckSince = -1f;
            // True tells the caller a jump happened this frame.
            return true;
        }

        // Around the holder at slip reach, the first walkable open spot near the holder's height that
        // is not inside a foreign ward.
        private static bool FetchSpot(Player holder, Character animal, out Vector3 spot)
        {
            spot = Vector3.zero;
            var zones = ZoneSystem.instance;
            if (zones == null) return false;
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            var origin = holder.transform.position;
            var toward = holder.transform.forward;
            toward.y = 0f;
            // Uses the holder's flattened facing, and falls back to world forward when the holder
            // looks straight up or down.
            toward = toward.sqrMagnitude > 0.001f ? toward.normalized : Vector3.forward;
            var reach = SlipMargin + Links.Reach(animal);
            // The radius is clamped to 0.3..2.5, and the height is at least one diameter.
            var radius = Mathf.Clamp(animal.GetRadius(), 0.3f, 2.5f);
            var height = Mathf.Max(animal.GetHeight(), radius * 2f);
            foreach (var angle in FetchAngles)
            {
                var candidate = origin + Quaternion.Euler(0f, angle, 0f) * toward * reach;
                // The floor is probed from 0.8 above each candidate. Spots more than 2 m above or
                // below the holder are rejected.
                if (!zones.FindFloor(candidate + Vector3.up * 0.8f, out var floor) ||
                    Mathf.Abs(floor - origin.y) > 2f)
                    continue;
                candidate.y = floor + 0.1f;
                // For example, radius 1 and height 1.5 put both capsule ends at 1.2, which makes a
                // sphere. The capsule uses 0.9 of the radius so tight but open spots still pass.
                var bottom = candidate + Vector3.up * (radius + 0.2f);
                var top = candidate + Vector3.up * Mathf.Max(radius + 0.2f, height - radius);
                if (Physics.CheckCapsule(bottom, top, radius * 0.9f, blockMask,
                        QueryTriggerInteraction.Ignore) ||
                    !PrivateArea.CheckAccess(candidate, 0f, false, false))
                    continue;
                spot = candidate;
                return true;
            }

            return false;
        }

        // Teleport resequence: place the animal at the spot, face its holder, sync the ZDO, then clear
        // the whole locomotion stack so no stale fly/charge/walk-to velocity survives the jump.
        private static void Jump(Link link, Vector3 spot)
        {
            var animal = link.Animal;
            var toHolder = link.Holder.transform.position - spot;
            toHolder.y = 0f;
            // When the holder stands almost directly above the spot, the animal keeps its current
            // rotation.
            var yaw = toHolder.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toHolder.normalized)
                : animal.transform.rotation;
            // The transform and the rigidbody are both set, so physics does not pull the animal
            // back to its old pose.
            animal.transform.SetPositionAndRotation(spot, yaw);
            var body = animal.m_body;
            if (body != null)
            {
                body.position = spot;
                body.rotation = yaw;
                // Kinematic bodies have their velocities left alone.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            // Resets the tracked air altitude to the new floor height, so the drop is measured
            // from the spot.
            animal.m_maxAirAltitude = spot.y;
            // Writes the position to the ZDO so other clients see the jump.
            link.View.GetZDO().SetPosition(spot);
            link.Stretched = 0f;
            link.DragUntil = 0f;
            link.ClearCommands();
            if (link.Ai != null) link.Ai.ResetRandomMovement();
        }

        private static float Fertility(Character animal, ZDO zdo)
        {
            // A live bond takes precedence. Otherwise the bond of the tied knot is used, and an
            // untied animal gets 0.
            if (animal != null && Bonds.TryGet(animal, out var bond) && bond.Fertility > 0f)
                return bond.Fertility;
            return Posts.IsTied(zdo) ? TiedBond(zdo).Fertility : 0f;
        }

        // The bond of the animal's tied knot, for targets no link or cache covers. Snapshots are
        // rebuilt only when the knot's ZDO revision changes.
        internal static BondStats TiedBond(ZDO zdo)
        {
            if (!LeashMagic.Available) return BondStats.None;
            // No leash id, an unknown knot or a knot that is not ready all give BondStats.None.
            var id = zdo.GetString(Plugin.LeashIdHash, "");
            if (id.Length == 0 || !LeashKnot.ById.TryGetValue(id, out var knot) || knot == null || !knot.Ready)
                return BondStats.None;
            var knotZdo = knot.View.GetZDO();
            var revision = knotZdo.DataRevision;
            // A cache hit needs the same knot id and an unchanged data revision.
            if (KnotBonds.TryGetValue(id, out var cached) && cached.revision == revision) return cached.bond;
            var item = Posts.LoadItem(knotZdo.GetByteArray(Posts.ItemDataHash));
            var bond = item != null ? Bonds.Of(item) : BondStats.None;
            // The cache is bounded by clearing it whole once it holds more than 256 entries.
            if (KnotBonds.Count > 256) KnotBonds.Clear();
            KnotBonds[id] = (revision, bond);
            return bond;
        }

        // Fertility: a pregnancy runs for half its remaining time, and a finished litter may be followed
        // a second later by a twin litter, with a chance of min(fertility, 100) percent.
        internal static Breeding BeforeProcreate(Procreation procreation)
        {
            var state = new Breeding();
            var view = procreation.m_nview;
            // Only the owner of a tamed animal changes its breeding, and only while the plugin is
            // on.
            if (!Plugin.On || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null ||
                procreation.m_tameable == null || !procreation.m_tameable.IsTamed())
                return state;
            var zdo = view.GetZDO();
            var pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
            // A leftover twin flag with no pregnancy is cleared, so it cannot block a later twin
            // roll.
            if (pregnant == 0L && zdo.GetInt(TwinHash, 0) != 0)
                zdo.Set(TwinHash, 0);
            var fertility = Fertility(procreation.m_character, zdo);
            if (fertility <= 0f) return state;
            state.Active = true;
            state.Fertility = fertility;
            state.Required = procreation.m_requiredLovePoints;
            state.Pregnant = pregnant != 0L;
            if (state.Pregnant)
                Hasten(procreation, zdo, pregnant);
            else
            {
                state.Love = procreation.GetLovePoints();
                // One threshold protection: when this feed would decide the litter, hold it at one love
                // for the feed instead of writing back what procreation will just undo.
                if (state.Love + 2 >= state.Required)
                    procreation.m_requiredLovePoints = Mathf.Min(state.Required, state.Love + 1);
            }
            return state;
        }

        internal static void AfterProcreate(Procreation procreation, Breeding state)
        {
            var view = procreation.m_nview;
            // Does nothing unless BeforeProcreate found fertility on this owned animal.
            if (!state.Active || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) return;
            var zdo = view.GetZDO();
            var pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
            // The animal was not pregnant before this step: a new pregnancy is hastened at once.
            if (!state.Pregnant)
            {
                if (pregnant != 0L)
                    Hasten(procreation, zdo, pregnant);
                else if (procreation.GetLovePoints() == state.Love + 1)
                    zdo.Set(ZDOVars.s_lovePoints, state.Love + 2);
                return;
            }
            // A pregnancy still running needs nothing more.
            if (pregnant != 0L) return;
            if (zdo.GetInt(TwinHash, 0) != 0)
            {
                // The previous twin pregnancy ended: the chance rolls again on later litters.
                zdo.Set(TwinHash, 0);
                return;
            }
            // For example, fertility 30 wins when the roll is below 30 out of 100. Fertility above
            // 100 is capped, so the twin always happens.
            if (UnityEngine.Random.value * WisdomMax >= Mathf.Min(state.Fertility, WisdomMax)) return;
            zdo.Set(TwinHash, 1);
            // Backdates the pregnancy by its full duration plus a second so it counts as finished,
            // then calls Procreate again after one second to give birth to the twin litter.
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().AddSeconds(
                -(procreation.m_pregnancyDuration + 1f)).Ticks);
            procreation.Invoke("Procreate", 1f);
        }

        private static void Hasten(Procreation procreation, ZDO zdo, long pregnant)
        {
            // A stored stamp equal to the current one means this pregnancy has already been
            // hastened, so it is shortened only once.
            if (zdo.GetLong(HasteHash, 0L) == pregnant) return;
            // For example, with a duration of 600 and 200 seconds elapsed, 400 remain. The stamp
            // moves 200 seconds earlier, leaving 200.
            var remaining = procreation.m_pregnancyDuration -
                            (ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds;
            // A pregnancy that is already due is not moved.
            if (remaining <= 0d) return;
            var stamp = pregnant - TimeSpan.FromSeconds(remaining * 0.5).Ticks;
            zdo.Set(ZDOVars.s_pregnant, stamp);
            zdo.Set(HasteHash, stamp);
        }

        /// <summary>
        /// Carries the pre-step love, requirement, pregnancy state and fertility from
        /// BeforeProcreate to AfterProcreate. Active is false when no fertility applies.
        /// </summary>
        internal struct Breeding
        {
            public bool Active;
            public bool Pregnant;
            public int Love;
            public int Required;
            public float Fertility;
        }
    }
}
