using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>
    /// The whistles' unique effects: the Lure turns nearby enemies on the
    /// nearest obeying animal, the Song heals listening players and animals,
    /// the Net slows foes around the player and the Void shields the obeying
    /// animals for a while. Also the pack bonus to damage and speed, and
    /// waking fainted tamed animals nearby.
    /// </summary>
    internal static class WhistleUniqueEffects
    {
        private const float LureSeconds = 5f;
        private const float SongRadius = 10f;
        private const float SongSeconds = 5f;
        private const float NetRadius = 12f;
        private const float NetSeconds = 3f;
        private const int PackMax = 5;
        private const float WakeRadius = 30f;
        private const float WakeCooldown = 60f;
        private const float VoidCooldown = 60f;
        private const float VoidMax = 30f;
        internal const float VoidStaggerRadius = 15f;
        private const string LureRpc = "GC_WhistleLure";
        private const string WakeRpc = "GC_WhistleWake";
        private const string VoidRpc = "GC_WhistleVoid";
        private const string WakeKey = "gc_whistle_wake";
        private const string VoidKey = "gc_whistle_void";
        internal static readonly int SongHash = "GC_WhistleSong".GetStableHashCode();
        internal static readonly int NetHash = "GC_WhistleNet".GetStableHashCode();
        internal static readonly int VoidHash = "gc_whistle_void_until".GetStableHashCode();
        /// <summary>
        /// One second of slack over VoidMax, in ticks, matching the clamp used when the window is
        /// written.
        /// </summary>
        private static readonly long VoidMaxTicks = TimeSpan.FromSeconds(VoidMax + 1f).Ticks;
        // the net borrows the start effects of the tared or frost status when one has them
        private static bool effectsCreated;
        private static EffectList netLook;
        private static bool netLookSearched;

        /// <summary>The Lure in force right now — the hot path skips the
        /// MonsterAI work while nothing is lured.</summary>
        internal static bool AnyLured => Lured.Count > 0;

        private struct LureHold
        {
            public Character Animal;
            public float Until;
        }

        private static readonly Dictionary<MonsterAI, LureHold> Lured = new Dictionary<MonsterAI, LureHold>();
        private static readonly List<MonsterAI> LureDone = new List<MonsterAI>();
        private static readonly List<Character> Near = new List<Character>();
        private static readonly List<Character> Sleepers = new List<Character>();
        private static readonly List<Player> Players = new List<Player>();

        /// <summary>True when the bond carries any of the four whistle effects.</summary>
        private static bool AnyOnWhistle(BondStats bond) =>
            bond.Lure > 0f || bond.Song > 0f || bond.Net > 0f || bond.Void > 0f;

        /// <summary>Registers the Song and Net status effects, once. A failed
        /// registration only logs a warning.</summary>
        internal static void CreateStatusEffects()
        {
            if (effectsCreated) return;
            effectsCreated = true;

            try
            {
                var song = ScriptableObject.CreateInstance<GcWhistleSongEffect>();
                song.name = SongName;
                song.m_name = "$gc_leg_eir";
                song.m_ttl = SongSeconds;

                var net = ScriptableObject.CreateInstance<GcWhistleNetEffect>();
                net.name = NetName;
                net.m_name = "$gc_leg_ran";
                net.m_ttl = NetSeconds;

                bool songOk = ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(song, false));
                bool netOk = ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(net, false));
                if (!songOk || !netOk)
                    Plugin.Log.LogWarning(string.Format("Tierpfeifen: Statuseffekte nicht vollständig angemeldet (Eirs Weise {0}, Ráns Netz {1}).", songOk, netOk));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Tierpfeifen: Statuseffekte für Eirs Weise und Ráns Netz nicht angemeldet: " + exception.Message);
            }
        }

        internal static void RegisterRpcs()
        {
            // RPC registration also clears lure state and the cached net look, so nothing from a
            // previous session carries over.
            Lured.Clear();
            netLook = null;
            netLookSearched = false;
            ZRoutedRpc.instance?.Register<ZDOID, ZDOID, float>(LureRpc, RPC_Lure);
            ZRoutedRpc.instance?.Register<ZDOID>(WakeRpc, RPC_Wake);
            ZRoutedRpc.instance?.Register<ZDOID, float>(VoidRpc, RPC_Void);
        }

        /// <summary>Runs the bond's Lure, Song, Net and Void over the obeying
        /// animals. Returns the stagger radius when the Void opened, or 0.</summary>
        internal static float Trigger(Player player, BondStats bond, List<Link> obeyed)
        {
            if (!AnyOnWhistle(bond) || obeyed.Count == 0) return 0f;
            if (bond.Lure > 0f) Lure(player, bond.Lure, obeyed);
            if (bond.Song > 0f) Sing(player, bond.Song, obeyed);
            if (bond.Net > 0f) CastNet(player, bond.Net);
            // The Void runs last and only its success yields the stagger radius; a Void on
            // cooldown still lets Lure, Song and Net fire.
            return bond.Void > 0f && OpenVoid(player, bond.Void, obeyed) ? VoidStaggerRadius : 0f;
        }

        /// <summary>Adds the pack factor to damage and speed once for every
        /// other present, living animal of the same holder, up to five.</summary>
        internal static void AddPack(BondStats whistleBond, float pack, Link link)
        {
            if (pack <= 0f) return;
            int count = 0;
            foreach (var other in Links.Active)
            {
                if (other == link || other.Holder != link.Holder) continue;
                // Traveling, missing or dead animals do not count toward the pack.
                if (other.Animal == null || other.Traveling || other.Animal.IsDead()) continue;
                count++;
            }

            // The count is capped at PackMax; with pack 0.1 and seven other animals the add is 0.5
            // to both damage and speed.
            float add = pack * Mathf.Min(count, PackMax);
            whistleBond.Damage += add;
            whistleBond.Speed += add;
        }

        // ------------------------------------------------------------------
        // Lure: enemies near the player turn on the nearest obeying animal.

        private static void Lure(Player player, float radius, List<Link> obeyed)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            Near.Clear();
            Character.GetCharactersInRange(player.transform.position, radius, Near);
            foreach (var enemy in Near)
            {
                if (enemy == null || enemy.IsBoss() || !(enemy.m_baseAI is MonsterAI ai) || ai.IsSleeping()) continue;
                var animal = NearestAnimal(enemy, obeyed);
                // The lure is sent to the enemy's owner, since only the owning client may retarget
                // its AI; an unowned enemy (owner 0) is skipped.
                var owner = animal != null ? enemy.m_nview.GetZDO().GetOwner() : 0L;
                if (animal != null && owner != 0L)
                    rpc.InvokeRoutedRPC(owner, LureRpc, enemy.GetZDOID(), animal.GetZDOID(), LureSeconds);
            }
        }

        /// <summary>The nearest living, awake obeying animal that is a foe of
        /// the enemy.</summary>
        private static Character NearestAnimal(Character enemy, List<Link> obeyed)
        {
            Character best = null;
            float distance = float.MaxValue;
            foreach (var link in obeyed)
            {
                var animal = link.Animal;
                if (animal == null || animal.IsDead() || Bonds.IsFainted(animal) || !Whistles.Foe(animal, enemy)) continue;
                float d = Vector3.Distance(animal.transform.position, enemy.transform.position);
                if (d < distance) { best = animal; distance = d; }
            }

            return best;
        }

        private static void RPC_Lure(long sender, ZDOID enemyId, ZDOID animalId, float seconds)
        {
            var enemy = Find(enemyId);
            var animal = Find(animalId);
            // The receiver checks ownership and hostility again because the sender's view may be
            // stale by the time the call arrives.
            if (enemy == null || animal == null || !enemy.m_nview.IsOwner()) return;
            if (!(enemy.m_baseAI is MonsterAI ai)) return;
            if (enemy.IsDead() || enemy.IsBoss() || enemy.IsTamed() || enemy.m_aiCannotTargetOthers) return;
            if (animal.IsDead() || ai.IsSleeping() || !BaseAI.IsEnemy(enemy, animal)) return;

            // Finished or vanished holds are swept here, on each new lure, so the dictionary does
            // not grow while the same monsters are lured again.
            ForgetDone();
            // The clamp keeps a lure at most 10 seconds
            // whatever the caller sends; a negative length becomes 0 and ends on the next check.
            Lured[ai] = new LureHold { Animal = animal, Until = Time.time + Mathf.Clamp(seconds, 0f, 10f) };
            ai.m_targetCreature = animal;
            ai.m_targetStatic = null;
            ai.m_lastKnownTargetPos = animal.transform.position;
            ai.m_beenAtLastPos = false;
            ai.SetTargetInfo(animal.GetZDOID());
            if (!ai.IsAlerted()) ai.SetAlerted(true);
        }

        /// <summary>The animal a lured monster should look at, or null —
        /// a finished, vanished, fainted or no-longer-hostile counterpart
        /// lets go.</summary>
        internal static Character LureTarget(MonsterAI ai)
        {
            if (!Lured.TryGetValue(ai, out var hold)) return null;
            var animal = hold.Animal;
            if (Time.time >= hold.Until || animal == null || animal.IsDead())
            { Lured.Remove(ai); return null; }
            // AnyFainted is checked first so the fainted lookup is skipped while no animal is
            // fainted.
            if (!animal.gameObject.activeInHierarchy || (Bonds.AnyFainted && Bonds.IsFainted(animal)))
            { Lured.Remove(ai); return null; }
            if (ai.m_character == null || !BaseAI.IsEnemy(ai.m_character, animal))
            { Lured.Remove(ai); return null; }
            return animal;
        }

        private static void ForgetDone()
        {
            LureDone.Clear();
            foreach (var pair in Lured)
                if (pair.Key == null || pair.Value.Animal == null || Time.time >= pair.Value.Until)
                    LureDone.Add(pair.Key);
            foreach (var ai in LureDone) Lured.Remove(ai);
        }

        // ------------------------------------------------------------------
        // Song: a healing blessing; Net: a short slow; Void: a shield window.

        internal const string SongName = "GC_WhistleSong";
        internal const string NetName = "GC_WhistleNet";

        /// <summary>Once per blast: every listening player and obeying animal
        /// gets the five-second blessing; its recurring heal comes from the
        /// effect itself. Players in range ride along.</summary>
        private static void Sing(Player player, float percent, List<Link> obeyed)
        {
            Players.Clear();
            Player.GetPlayersInRange(player.transform.position, SongRadius, Players);
            // The whistling player always gets the blessing even if the range query missed them.
            if (!Players.Contains(player)) Players.Add(player);
            foreach (var listener in Players)
                if (listener != null && !listener.IsDead())
                    listener.GetSEMan()?.AddStatusEffect(SongHash, true, 0, percent);
            foreach (var link in obeyed)
            {
                var animal = link.Animal;
                if (animal != null && !animal.IsDead() && !Bonds.IsFainted(animal))
                    animal.GetSEMan()?.AddStatusEffect(SongHash, true, 0, percent);
            }
        }

        /// <summary>Every foe of the player in range, bosses aside, gets the
        /// slowing net.</summary>
        private static void CastNet(Player player, float percent)
        {
            Near.Clear();
            Character.GetCharactersInRange(player.transform.position, NetRadius, Near);
            foreach (var enemy in Near)
                if (Whistles.Foe(player, enemy) && !enemy.IsBoss())
                    enemy.GetSEMan()?.AddStatusEffect(NetHash, true, 0, percent);
        }

        /// <summary>Shields every obeying animal for the given seconds, on the
        /// Void's own cooldown.</summary>
        private static bool OpenVoid(Player player, float seconds, List<Link> obeyed)
        {
            // The cooldown check comes before any shield is written, so a Void on cooldown changes
            // nothing.
            float ready = CooldownLeft(player, VoidKey, VoidCooldown);
            if (ready > 0f)
            {
                Gc.TopLeft(GcLoc.Get("gcwh_void_wait", Mathf.CeilToInt(ready)));
                return false;
            }

            seconds = Mathf.Clamp(seconds, 0f, VoidMax);
            foreach (var link in obeyed)
            {
                var animal = link.Animal;
                if (animal != null && !animal.IsDead() && !Bonds.IsFainted(animal)) Shield(animal, seconds);
            }

            // every link the player holds leaves its pause
            foreach (var link in Links.Active)
                if (link.Holder == player) Control.EndPause(link);

            // The cooldown starts only after a successful opening.
            StartCooldown(player, VoidKey, VoidCooldown);
            Gc.TopLeft(GcLoc.Get("gcwh_void", Mathf.RoundToInt(seconds)));
            return true;
        }

        /// <summary>The owner writes the window; an animal owned elsewhere is
        /// written by its owner over the routed call.</summary>
        private static void Shield(Character animal, float seconds)
        {
            var nview = animal.m_nview;
            if (nview == null || !nview.IsValid() || ZNet.instance == null) return;
            // Only the owner writes the ZDO; an unowned animal (owner 0) gets no window.
            if (nview.IsOwner()) { nview.GetZDO().Set(VoidHash, ZNet.instance.GetTime().AddSeconds(seconds).Ticks); return; }
            long owner = nview.GetZDO().GetOwner();
            if (owner != 0L) ZRoutedRpc.instance?.InvokeRoutedRPC(owner, VoidRpc, animal.GetZDOID(), seconds);
        }

        private static void RPC_Void(long sender, ZDOID id, float seconds)
        {
            var animal = Find(id);
            // The receiver re-clamps seconds to VoidMax and only shields tamed animals it owns.
            if (animal == null || ZNet.instance == null || !animal.m_nview.IsOwner() || !animal.IsTamed()) return;
            animal.m_nview.GetZDO().Set(VoidHash, ZNet.instance.GetTime().AddSeconds(Mathf.Clamp(seconds, 0f, VoidMax)).Ticks);
        }

        // ------------------------------------------------------------------
        // Wake: fainted tamed animals nearby get up again.

        /// <summary>True when the whistle woke fainted animals nearby.</summary>
        internal static bool Wake(Player player, ItemDrop.ItemData item)
        {
            if (!Bonds.Of(item).Wake) return false;
            Near.Clear();
            Sleepers.Clear();
            Character.GetCharactersInRange(player.transform.position, WakeRadius, Near);
            foreach (var character in Near)
            {
                if (character == null || character.IsPlayer() || character.IsDead()) continue;
                if (!character.IsTamed() || !Bonds.IsFainted(character)) continue;
                Sleepers.Add(character);
            }

            // With no fainted animal in range the cooldown is neither checked nor started.
            if (Sleepers.Count == 0) return false;

            float ready = CooldownLeft(player, WakeKey, WakeCooldown);
            if (ready > 0f)
            {
                Gc.TopLeft(GcLoc.Get("gcwh_wake_wait", Mathf.CeilToInt(ready)));
                return false;
            }

            foreach (var character in Sleepers) WakeAnimal(character);
            StartCooldown(player, WakeKey, WakeCooldown);
            Gc.TopLeft(Sleepers.Count == 1
                ? GcLoc.Get("gcwh_wake_one", Sleepers[0].GetHoverName())
                : GcLoc.Get("gcwh_wake_many", Sleepers.Count));
            return true;
        }

        private static void WakeAnimal(Character animal)
        {
            var nview = animal.m_nview;
            if (nview == null || !nview.IsValid()) return;
            var owner = nview.GetZDO().GetOwner();
            // An owned or unowned animal, or one without routing, is woken locally; otherwise its
            // owner does it.
            if (nview.IsOwner() || owner == 0L || ZRoutedRpc.instance == null) { Bonds.Wake(animal); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, WakeRpc, animal.GetZDOID());
        }

        private static void RPC_Wake(long sender, ZDOID id)
        {
            var character = Find(id);
            if (character != null && character.m_nview.IsOwner() && character.IsTamed()) Bonds.Wake(character);
        }

        // ------------------------------------------------------------------
        // cooldowns stored in the player's custom data

        /// <summary>Seconds left on the cooldown stamped under KEY, or 0 —
        /// also 0 when the stamp lies further ahead than LENGTH plus a second.</summary>
        private static float CooldownLeft(Player player, string key, float length)
        {
            if (ZNet.instance == null || player.m_customData == null) return 0f;
            if (!player.m_customData.TryGetValue(key, out var raw)) return 0f;
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double end)) return 0f;
            double left = end - ZNet.instance.GetTimeSeconds();
            // Left must lie in (0, length + 1]; with a 60 second cooldown a stamp 61.5 seconds
            // ahead reads as 0, so a stamp written too far ahead never locks the whistle.
            return left > 0.0 && left <= length + 1.0 ? (float)left : 0f;
        }

        private static void StartCooldown(Player player, string key, float length)
        {
            if (ZNet.instance == null || player.m_customData == null) return;
            // The end time is stored as invariant-culture text so CooldownLeft parses it the same
            // on every locale.
            player.m_customData[key] = (ZNet.instance.GetTimeSeconds() + length)
                .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Character Find(ZDOID id)
        {
            var go = ZNetScene.instance != null && !id.IsNone() ? ZNetScene.instance.FindInstance(id) : null;
            var character = go != null ? go.GetComponent<Character>() : null;
            return character != null && character.m_nview != null && character.m_nview.IsValid() ? character : null;
        }

        // ------------------------------------------------------------------
        // Void: a shielded animal counts as untouchable while its window holds.

        /// <summary>Gives the net effect the start effects of the tared or,
        /// failing that, the frost status; with neither the net has no look.</summary>
        internal static void NetLook(StatusEffect effect)
        {
            // An effect that already has start effects keeps them; the search below runs only once
            // per session.
            if (effect.m_startEffects != null && effect.m_startEffects.HasEffects()) return;
            if (!netLookSearched && ObjectDB.instance != null)
            {
                netLookSearched = true;
                foreach (int hash in new[] { SEMan.s_statusEffectTared, SEMan.s_statusEffectFrost })
                {
                    var effects = ObjectDB.instance.GetStatusEffect(hash);
                    if (effects != null && effects.m_startEffects != null && effects.m_startEffects.HasEffects())
                    { netLook = effects.m_startEffects; break; }
                }
            }

            if (netLook != null) effect.m_startEffects = netLook;
        }

        /// <summary>True while the owned tamed animal's Void window is open.</summary>
        internal static bool Untouchable(Character character)
        {
            var nview = character != null ? character.m_nview : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return false;
            if (character.IsPlayer() || !character.IsTamed()) return false;
            long until = nview.GetZDO().GetLong(VoidHash, 0L);
            if (until == 0L) return false;
            long now = ZNet.instance.GetTime().Ticks;
            // A stamp more than VoidMax plus one second ahead is treated as no window, so a bad or
            // foreign value cannot make an animal untouchable for long.
            return now < until && until - now <= VoidMaxTicks; // a stamp too far ahead is ignored
        }
    }

    /// <summary>Heals in five steps over the effect's lifetime, each step a
    /// fifth of the given percent of the maximum health.</summary>
    public sealed class GcWhistleSongEffect : StatusEffect
    {
        private const int Steps = 5;
        private float percent;
        private int healed;

        public override void SetLevel(int itemLevel, float skillLevel) => percent = Mathf.Clamp(skillLevel, 0f, 100f);
        public override void ResetTime()
        {
            base.ResetTime();
            // Reapplying the Song restarts the count, so a renewed blessing heals its five steps
            // again.
            healed = 0;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            float interval = m_ttl > 0f ? m_ttl / Steps : 1f;
            // With m_ttl 5 the interval is 1 second; at m_time 2.4 two steps are due. The cap of
            // five keeps a long frame or a late update from healing more than the full percent.
            int due = Mathf.Min(Steps, Mathf.FloorToInt(m_time / interval));
            // The loop catches up on every step missed in one frame, so a stutter still heals the
            // same total.
            while (healed < due)
            {
                healed++;
                if (percent > 0f && m_character != null && !m_character.IsDead())
                    m_character.Heal(m_character.GetMaxHealth() * percent / 100f / Steps, true);
            }
        }
    }

    /// <summary>Slows by the given percent while the effect lasts.</summary>
    public sealed class GcWhistleNetEffect : StatusEffect
    {
        private float slow;

        public override void Setup(Character character)
        {
            WhistleUniqueEffects.NetLook(this);
            base.Setup(character);
        }
        /// <summary>
        /// The level is read as a percent and clamped to 0..1, so speed never turns negative; 40
        /// gives speed times 0.6.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel) => slow = Mathf.Clamp01(skillLevel / 100f);

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) =>
            speed *= 1f - slow;
    }

    /// <summary>Keeps a lured monster on its animal while the lure holds.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class WhistleLurePatch
    {
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            // This cheap count check keeps the per-frame AI update from doing a dictionary lookup
            // when nothing is lured.
            if (!WhistleUniqueEffects.AnyLured) return;
            var animal = WhistleUniqueEffects.LureTarget(__instance);
            if (animal == null) return;

            if (__instance.m_targetCreature != animal)
            {
                __instance.m_targetCreature = animal;
                __instance.SetTargetInfo(animal.GetZDOID());
            }

            __instance.m_targetStatic = null;
            canSeeTarget = __instance.CanSeeTarget(animal);
            // Hearing is forced and sensing time reset so the monster keeps the animal as its
            // target even out of sight.
            canHearTarget = true;
            __instance.m_timeSinceSensedTargetCreature = 0f;
            if (!__instance.IsAlerted()) __instance.SetAlerted(true);
        }
    }
}
