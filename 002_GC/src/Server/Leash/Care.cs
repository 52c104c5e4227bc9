/*
 * Runs an animal-care skill on each client and makes tamed animals stronger near skilled players.
 * Init binds the synced settings and registers the skill, two console commands and translations;
 * every other member reads those settings, so Init has to run first. Tick publishes the local
 * skill level into the player's ZDO every 2 s, so other clients can read it. Once a second it
 * walks the tamed animals this client owns, scales their max health, heals them and rebuilds
 * Animals with damage and speed fractions. Feeding, petting and breeding award experience through
 * Grant, which raises the skill locally or sends a routed RPC to the player's session. The feeding
 * path works through dropped food marked with the dropper's session, player id and level. Births
 * and eggs use the Birth record, which the caller sets before a spawn and OnBorn or OnEgg then
 * consume.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Skill Tierpflege: earned by feeding, taming, petting and breeding animals.
    /// Tamed animals near a skilled player gain max health, healing, damage and speed.
    /// Experience that cannot be granted locally is sent in a routed RPC to the player's session.</summary>
    internal static class Care
    {
        /// <summary>
        /// Identifier passed to SkillManager.AddSkill in Init.
        /// </summary>
        internal const string SkillId = "sollavex.gc_server.tierpflege";
        /// <summary>
        /// Serves two uses: the key for an egg's stored level in its item custom data, and the
        /// source of LevelHash, the animal level float kept on animal ZDOs.
        /// </summary>
        internal const string LevelKey = "gc_care_level";
        /// <summary>
        /// Key into the player's m_customData for the pet cooldowns, stored as
        /// "animalKey=untilSeconds" entries joined by ';'.
        /// </summary>
        private const string PetKey = "gc_care_pet";
        /// <summary>
        /// Upper end of the FollowDelayLevel setting's range.
        /// </summary>
        internal const float MaxAnimalLevel = 150f;
        /// <summary>
        /// Routed RPC name: registered in RegisterRpcs and sent by Grant.
        /// </summary>
        const string XpRpc = "GC_CareXP";
        /// <summary>
        /// Time.time of the next publish-and-prune step in Tick, which comes every 2 seconds.
        /// </summary>
        static float nextPublish;
        /// <summary>
        /// Time.time of the next aura pass; Tick runs the pass at most once per second.
        /// </summary>
        static float nextAura;
        /// <summary>
        /// Time.time of the previous aura pass. It is 0 before the first pass, which makes the
        /// first dt 0, so no healing happens on that pass.
        /// </summary>
        static float lastAura;

        /// <summary>
        /// Weight of the caretaker's Tierpflege in the damage and speed level. Tick computes
        /// BonusShare * (own + 0.5 * care), so a caretaker part counts half as much as the animal's
        /// own part.
        /// </summary>
        internal const float SkillShare = 0.5f;

        /// <summary>
        /// Besides its name, the code uses this as the tolerance in Apply: a health factor that
        /// changed by 0.0001 or less is not written back to the ZDO.
        /// </summary>
        internal const float HealPercentPerLevel = 0.0001f;

        /// <summary>
        /// Scales the combined level into bonus percent. Example: own 60 and care 0 give 0.41666666
        /// * 60 = 25, so damage +25%, speed +12.5% and max-health factor 1 + 2 * 25 / 100 = 1.5.
        /// </summary>
        internal const float BonusShare = 0.41666666f;

        /// <summary>
        /// Set once IsFood has gathered taming foods from the loaded prefabs; the scan is not
        /// repeated afterwards.
        /// </summary>
        static bool foodScanned;

        internal static readonly int TameFoodHash = "gc_tame_food".GetStableHashCode();

        /// <summary>
        /// Stays None until Init registers the skill; most entry points return early while it is
        /// None.
        /// </summary>
        internal static Skills.SkillType Skill = Skills.SkillType.None;
        /// <summary>
        /// Server-synced settings, assigned in Init; they are null before Init runs.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> FeedXp;
        internal static ConfigEntry<float> FeedCooldown;
        internal static ConfigEntry<float> PetXp;
        internal static ConfigEntry<float> PetCooldown;
        internal static ConfigEntry<float> TameXp;
        internal static ConfigEntry<float> BreedXp;
        internal static ConfigEntry<float> KillXp;
        internal static ConfigEntry<float> FollowDelay;
        internal static ConfigEntry<float> FollowDelayLevel;
        internal static ConfigEntry<bool> AnimalXp;
        internal static ConfigEntry<float> AnimalXpFactor;
        internal static ConfigEntry<float> AnimalKillXp;

        /// <summary>
        /// Animal ZDO long: the session of whoever last fed the animal, written by Fed on the
        /// owning client.
        /// </summary>
        internal static readonly int FeederHash = "gc_care_feeder".GetStableHashCode();
        /// <summary>
        /// ZDO long on a dropped food item: the session of the player who dropped it, written by
        /// MarkDropper.
        /// </summary>
        internal static readonly int DropperHash = "gc_care_dropper".GetStableHashCode();
        /// <summary>
        /// ZDO float on a dropped food item: the dropper's Tierpflege level at drop time, clamped
        /// to 0..100.
        /// </summary>
        internal static readonly int DropperSkillHash = "gc_care_dropper_skill".GetStableHashCode();
        /// <summary>Tierpflege level of whoever fed the animal, stored at feed time, and the
        /// last known Tierpflege level of its keeper: breeding works while the keeper is away.</summary>
        internal static readonly int FeederSkillHash = "gc_care_feeder_skill".GetStableHashCode();

        /// <summary>The feeder's Valheim player id, stored next to the peer uid: the session saved
        /// in the ZDO may go stale, so the player is resolved freshly from this id first.</summary>
        internal static readonly int FeederIdHash = "gc_care_feeder_id".GetStableHashCode();
        /// <summary>
        /// ZDO long on a dropped food item: the dropper's player id, written only when it could be
        /// resolved.
        /// </summary>
        internal static readonly int DropperIdHash = "gc_care_dropper_id".GetStableHashCode();

        /// <summary>The player character's own ZDOs carry the skill level, so other clients can
        /// read it even when the player object is not instantiated there.</summary>
        internal static readonly int SkillHash = "gc_care_skill".GetStableHashCode();

        /// <summary>Summoned creatures (skeletons, spirits) must not feed on the Tierpflege aura:
        /// detected by the el-spirit marker or Tameable summon settings (cached by prefab).</summary>
        static readonly int SpiritHash = "el-spirit".GetStableHashCode();

        /// <summary>
        /// Summoned check cached per prefab hash: the answer found for the first instance of a
        /// prefab is reused for all later ones, and RegisterRpcs does not clear it.
        /// </summary>
        static readonly Dictionary<int, bool> SummonedByPrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Binds every setting into the "8 - Animal Care" section and registers the skill with a
        /// generated icon. It also adds two console commands and the translations for the skill's
        /// name and description.
        /// </summary>
        internal static void Init(ConfigFile Config)
        {
            Enabled = Gc.BindSynced(Config, "8 - Animal Care", "Enabled", true,
                "Skill Tierpflege: Erfahrung durch Füttern, Zähmen, Streicheln, Züchten und Kämpfe "
                + "deiner angeleinten Tiere; zahme Tiere in der Nähe werden stärker.");
            // Applied squared in Nearby; with the default 30 m, a player counts when his squared
            // distance is 900 or less.
            Radius = Gc.BindSynced(Config, "8 - Animal Care", "Radius", 30f,
                "Umkreis in Metern: So nah muss ein Spieler sein, damit sein Tierpflege-Bonus auf "
                + "zahme Tiere wirkt (und aufs Zähmen).",
                new AcceptableValueRange<float>(5f, 100f));
            FeedXp = Gc.BindSynced(Config, "8 - Animal Care", "FeedExperience", 1.5f,
                "Erfahrung, wenn ein Tier Futter frisst, das du fallen gelassen oder gepflückt hast (Ole, 19.10.2026: halbiert, vorher 3).",
                new AcceptableValueRange<float>(0f, 100f));
            FeedCooldown = Gc.BindSynced(Config, "8 - Animal Care", "FeedCooldown", 60f,
                "Sekunden, bis Füttern desselben Tiers wieder Erfahrung gibt.",
                new AcceptableValueRange<float>(0f, 3600f));
            PetXp = Gc.BindSynced(Config, "8 - Animal Care", "PetExperience", 2.5f,
                "Erfahrung fürs Streicheln eines zahmen Tiers (Ole, 19.10.2026: halbiert, vorher 5).",
                new AcceptableValueRange<float>(0f, 100f));
            PetCooldown = Gc.BindSynced(Config, "8 - Animal Care", "PetCooldown", 1800f,
                "Sekunden, bis Streicheln desselben Tiers wieder Erfahrung gibt (Ole: 30 Minuten).",
                new AcceptableValueRange<float>(0f, 86400f));
            TameXp = Gc.BindSynced(Config, "8 - Animal Care", "TameExperience", 15f,
                "Erfahrung, wenn ein Tier zahm wird (an den, dessen Futter es zuletzt fraß, sonst den nächsten Spieler; Ole, 19.10.2026: halbiert, vorher 30).",
                new AcceptableValueRange<float>(0f, 1000f));
            BreedXp = Gc.BindSynced(Config, "8 - Animal Care", "BreedExperience", 7.5f,
                "Erfahrung für den Züchter, wenn ein Junges geboren wird oder ein Ei gelegt wird (Ole, 19.10.2026: halbiert, vorher 15).",
                new AcceptableValueRange<float>(0f, 1000f));
            KillXp = Gc.BindSynced(Config, "8 - Animal Care", "KillXp", 2f,
                "Erfahrung, wenn ein Tier an deiner Leine etwas tötet "
                + "(mal Stufe des Opfers: 1 Stern doppelt, 2 Sterne dreifach).",
                new AcceptableValueRange<float>(0f, 100f));
            // Works together with FollowDelayLevel in Hesitation: this is the longest random pause
            // for a level-0 animal with an unskilled holder.
            FollowDelay = Gc.BindSynced(Config, "8 - Animal Care", "FollowDelay", 2f,
                "Läuft der Halter los, zögert ein Tier an der Leine zufällig bis zu so vielen "
                + "Sekunden (freier Wille), bevor es folgt. Je höher die Mischstufe (Tier-Stufe "
                + "und halbe Tierpflege des Halters 1:2), desto kürzer.",
                new AcceptableValueRange<float>(0f, 10f));
            // Mix level at which Hesitation's pause reaches zero. Example: with FollowDelay 2 and
            // this at 30, a mix of 15 leaves a random pause of up to 1 second.
            FollowDelayLevel = Gc.BindSynced(Config, "8 - Animal Care", "FollowDelayLevel", 30f,
                "Ab dieser Mischstufe (Tier-Stufe + 2 × halbe Tierpflege des Halters, geteilt "
                + "durch 3; Ole, 19.10.2026: Tierpflege zählt halb) folgt ein Tier an der Leine "
                + "sofort; darunter zögert es anteilig.",
                new AcceptableValueRange<float>(1f, MaxAnimalLevel));
            AnimalXp = Gc.BindSynced(Config, "8 - Animal Care", "AnimalExperience", true,
                "Zahme Tiere sammeln im Kampf Erfahrung und steigen bis Stufe 150 auf. "
                + "Je Stufe so viel wie Valheims Waffen-Skills "
                + "(1 bei Stufe 1, 178 bei 50, 501 bei 100, 920 bei 150).");
            // Tempo factor for animal experience; it is read elsewhere, since nothing in this
            // class uses it.
            AnimalXpFactor = Gc.BindSynced(Config, "8 - Animal Care", "AnimalExperienceFactor", 1f,
                "Tempo der Tier-Erfahrung: 1 = wie Valheims Waffen-Skills, 2 = doppelt so schnell.",
                new AcceptableValueRange<float>(0.1f, 10f));
            AnimalKillXp = Gc.BindSynced(Config, "8 - Animal Care", "AnimalKillExperience", 5f,
                "Erfahrung fürs Töten, mal Stufe des Opfers (ohne Stern 5, 1 Stern 10, 2 Sterne 15). "
                + "Dazu 1 je Angriff, der trifft, wie bei Waffen.",
                new AcceptableValueRange<float>(0f, 100f));

            // The skill icon: a paw print.
            Skill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = SkillId,
                Name = "$gcs_skill_care",
                Description = "$gcs_skill_care_desc",
                Icon = PawIcon(),
                IncreaseStep = 1f
            });
            CommandManager.Instance.AddConsoleCommand(new CareLevelCommand());
            CommandManager.Instance.AddConsoleCommand(new UniqueCommand());

            // Jotunn's localization store; the translations below go under the bare keys, while
            // the SkillConfig above refers to them as $-prefixed tokens.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string[] keys = { "gcs_skill_care", "gcs_skill_care_desc" };
            foreach (string key in keys)
            {
                // AddTranslation takes its arguments by ref, and a foreach iteration variable
                // cannot be passed by ref, so the key is copied into a local.
                string loc = key;
                foreach (KeyValuePair<string, string> pair in GcLoc.AllLanguages(loc))
                {
                    // Copied into a local for the same ref reason.
                    string language = pair.Key;
                    localization.AddTranslation(ref language, ref loc, pair.Value);
                }
            }
        }

        /// <summary>
        /// Resets the per-connection state and registers the RPCs. It must run again for every new
        /// connection, because Animals, the feed cooldowns and a pending Birth belong to the
        /// previous one.
        /// </summary>
        internal static void RegisterRpcs()
        {
            // RPCs are registered once per connection: reset the connection-bound state here.
            Animals.Clear();
            FeedUntil.Clear();
            Birth = null;
            // With no routed RPC instance there is nothing to register, and XP sent to this client
            // would be lost.
            ZRoutedRpc.instance?.Register<float>(XpRpc, RPC_Xp);
            AnimalExperience.RegisterRpc();
        }

        /// <summary>
        /// Receiving side of Grant. The amount is clamped to 0..MaxGrant() before it raises the
        /// local skill, so a negative or oversized value cannot go through unchanged.
        /// </summary>
        private static void RPC_Xp(long sender, float amount)
        {
            Player player = Player.m_localPlayer;
            // A client that has the skill disabled, or has no local player, ignores incoming
            // experience.
            if (player == null || !Enabled.Value || Skill == Skills.SkillType.None) { return; }
            player.RaiseSkill(Skill, Mathf.Clamp(amount, 0f, MaxGrant()));
        }

        /// <summary>Sanity ceiling: the maximum any server-side award can be.</summary>
        private static float MaxGrant()
        {
            // Example with the default settings: max(1.5, 2.5, 15, 7.5, 2 * 6 = 12) = 15, doubled
            // to 30, so an incoming amount of 50 is cut to 30.
            return Mathf.Max(FeedXp.Value, PetXp.Value, TameXp.Value, BreedXp.Value,
                KillXp.Value * 6f) * 2f;
        }

        /// <summary>Awards experience to a session. If the recipient is the local player it
        /// grants directly; otherwise a routed RPC carries it to his session.</summary>
        internal static void Grant(long session, float amount)
        {
            // Zero or negative amounts and session 0 are dropped here. Because of this check,
            // callers may pass an unresolved breeder or feeder session without checking it first.
            if (!Enabled.Value || amount <= 0f || session == 0L || Skill == Skills.SkillType.None)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            // When the recipient is this client's own player, the skill is raised directly without
            // MaxGrant's ceiling; only the RPC path is clamped.
            if (local != null && Links.Session(local) == session)
            {
                local.RaiseSkill(Skill, amount);
                return;
            }

            // The session doubles as the routed RPC target, so only that peer runs RPC_Xp.
            ZRoutedRpc.instance?.InvokeRoutedRPC(session, XpRpc, amount);
        }

        /// <summary>
        /// Reads the level that Publish wrote into the player's ZDO rather than the Skills data.
        /// This works for remote players as well, and returns 0 for a null player or an invalid
        /// view.
        /// </summary>
        internal static float LevelOf(Player player)
        {
            ZNetView nview = player != null ? player.m_nview : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(SkillHash) : 0f;
        }

        /// <summary>The strongest caretaker level near a position.</summary>
        internal static float NearbyLevel(Vector3 position)
        {
            // Only the level is needed here, so the player that Nearby found is discarded.
            Nearby(position, out float best);
            return best;
        }

        /// <summary>
        /// Returns the living player with the highest published level within Radius. Because the
        /// comparison is strict, a player with level 0 is never chosen, so the result can be null
        /// with best 0. On a tie, the first player listed keeps the place.
        /// </summary>
        private static Player Nearby(Vector3 position, out float best)
        {
            best = 0f;
            Player found = null;
            float radiusSq = Radius.Value * Radius.Value;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) { continue; }

                if ((player.transform.position - position).sqrMagnitude <= radiusSq)
                {
                    float level = LevelOf(player);
                    if (level > best)
                    {
                        best = level;
                        found = player;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Resolves the caretaker from the holder session on the ZDO, falling back to the illusion
        /// session. A player found for that session counts at any distance. Only when none is found
        /// does the strongest player within Radius count.
        /// </summary>
        internal static Player Caretaker(Character animal, ZDO zdo, out float level)
        {
            long holder = zdo.GetLong(Plugin.HolderHash);
            if (holder == 0L)
            {
                holder = zdo.GetLong(Illusions.IllusionHash);
            }

            Player tied = holder != 0L ? Links.FindBySession(holder) : null;
            if (tied != null)
            {
                level = LevelOf(tied);
                return tied;
            }

            return Nearby(animal.transform.position, out level);
        }

        /// <summary>
        /// The two shares of a tamed animal's care bonus: half its own level and the
        /// caretaker's Tierpflege, together capped at the species' effect cap.
        /// </summary>
        internal static void Levels(Character animal, ZDO zdo, out float own, out float care)
        {
            // The effect cap shared by both parts: own takes half the animal's level first, and
            // care can only fill what is left.
            float cap = SpeciesLink.EffectCap;
            // Example, with a cap of 100: an animal at level 150 gives own 75, so a caretaker at
            // 40 adds only 25.
            own = Mathf.Clamp(zdo.GetFloat(LevelHash) * 0.5f, 0f, cap);
            Caretaker(animal, zdo, out float carer);
            // cap - own is never negative, because own is already clamped to the cap; an animal
            // whose own part fills the cap gets care 0.
            care = Mathf.Clamp(carer, 0f, cap - own);
        }

        /// <summary>Healing per second at a level: 5% of the level plus a share of the
        /// animal's max health per level.</summary>
        internal static float HealPerSecond(float level, float max)
        {
            // Equals level * (0.05 + max / 24000). Example: level 20 and max health 1200 give 20 *
            // (0.05 + 0.05) = 2 health per second.
            return level * (0.05f + 0.5f / 12000f * max);
        }

        internal static bool InfoKeyHeld()
        {
            // Either Alt key counts.
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>Names, levels, both bonus shares and the healing rate when the key is held.</summary>
        internal static bool ShowInfo(Player player, Tameable tame)
        {
            // Returns false without a message when the skill is off, the animal is untamed or
            // summoned, or its view is invalid, which lets the caller fall back to its normal
            // behaviour.
            Character animal = tame.m_character;
            ZNetView nview = tame.m_nview;

            if (!Enabled.Value || Skill == Skills.SkillType.None || animal == null || nview == null
                || !nview.IsValid() || !tame.IsTamed() || Summoned(animal))
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            float cap = SpeciesLink.EffectCap;
            // Repeats Levels inline, because the caretaker Player is also needed here for his
            // name.
            float own = Mathf.Clamp(zdo.GetFloat(LevelHash) * 0.5f, 0f, cap);
            Player caretaker = Caretaker(animal, zdo, out float carer);
            float care = Mathf.Clamp(carer, 0f, cap - own);

            string name = tame.GetHoverName();
            // When no caretaker is found or his level is 0, a shorter heading carries only the
            // animal's name.
            string caring = caretaker != null && carer > 0f
                ? GcLoc.Get("gcs_info_head", name, caretaker.GetPlayerName(), Mathf.FloorToInt(carer))
                : GcLoc.Get("gcs_info_head_none", name);

            // The three numbers per part mirror Tick: health is 2x, damage 1x and speed 0.5x the
            // bonus. Example: own 24 gives 10, so it shows +20 health, +10 damage and +5 speed;
            // the care part is also halved by SkillShare.
            float ownDamage = BonusShare * own;
            float careDamage = SkillShare * BonusShare * care;
            float max = animal.GetMaxHealth();
            string lines = GcLoc.Get("gcs_info_lines",
                Mathf.RoundToInt(2f * ownDamage), Mathf.RoundToInt(2f * careDamage),
                Mathf.RoundToInt(ownDamage), Mathf.RoundToInt(careDamage),
                Mathf.RoundToInt(0.5f * ownDamage), Mathf.RoundToInt(0.5f * careDamage),
                Heal(own, max), Heal(care, max));

            // The XP line shows current versus required experience, or a maximum notice once the
            // species' max level is reached.
            if (AnimalExperience.On)
            {
                float level = zdo.GetFloat(LevelHash);
                lines += "\n" + (level >= SpeciesLink.MaxLevel(animal)
                    ? GcLoc.Get("gcs_info_xp_max")
                    : GcLoc.Get("gcs_info_xp",
                        Mathf.FloorToInt(zdo.GetFloat(AnimalExperience.XpHash)),
                        Mathf.CeilToInt(AnimalExperience.Requirement(level))));
            }

            player.Message(MessageHud.MessageType.Center, caring + "\n" + lines);
            return true;
        }

        private static string Heal(float level, float max)
        {
            // One optional decimal, formatted with the current culture.
            return HealPerSecond(level, max).ToString("0.#");
        }

        /// <summary>Publishes the local skill level into the player's ZDO and applies the
        /// Tierpflege aura to owned tamed animals once per second: max health and healing
        /// here, damage and speed through the per-animal results in Animals.</summary>
        internal static void Tick()
        {
            Player local = Player.m_localPlayer;
            // Nothing runs without a local player, a network instance or a registered skill.
            if (local == null || ZNet.instance == null || Skill == Skills.SkillType.None)
            {
                return;
            }

            float now = Time.time;
            if (now >= nextPublish)
            {
                // Every 2 seconds: publish the level and drop expired feed cooldowns.
                nextPublish = now + 2f;
                Publish(local);
                Prune();
            }

            if (now < nextAura)
            {
                return;
            }

            // The healing time step is capped at 3 seconds, so after a long gap between passes at
            // most 3 seconds' worth of healing is applied at once.
            float dt = lastAura > 0f ? Mathf.Clamp(now - lastAura, 0f, 3f) : 0f;
            lastAura = now;
            nextAura = now + 1f;
            // Animals is rebuilt from scratch each pass, so an animal that is no longer owned,
            // tamed or alive drops out within a second.
            Animals.Clear();

            foreach (Character animal in Character.GetAllCharacters())
            {
                if (animal == null || animal.IsPlayer() || !animal.IsTamed() || animal.IsDead())
                {
                    continue;
                }

                ZNetView nview = animal.m_nview;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                if (Summoned(animal))
                {
                    // Summoned creatures (skeletons, spirits) do not count as animals.
                    continue;
                }

                // The owner does the simulation; remote animals are another client's business.
                if (!nview.IsOwner())
                {
                    // Posts.ClaimFromServer may move ownership to this client; ownership is
                    // checked again right after, and only owned animals are simulated.
                    Posts.ClaimFromServer(nview);
                    if (!nview.IsOwner()) { continue; }
                }

                ZDO zdo = nview.GetZDO();
                // Read even when the care skill is disabled, so the leash part still applies then.
                float leash = LeashBonus(zdo);
                float own = 0f;
                float care = 0f;
                if (Enabled.Value)
                {
                    Levels(animal, zdo, out own, out care);
                }
                // Example: own 30 and care 20 give 0.41666666 * (30 + 10) = 16.67, so damage
                // +16.7%, speed +8.3% and a health factor of 1.33 with no leash bonus.
                float level = BonusShare * (own + SkillShare * care);
                // Called for every owned tamed animal, even with no bonus, so a raised max health
                // returns to its base once the bonuses end.
                Apply(animal, zdo, leash, level, own + care, dt);
                // Only animals with some damage or speed bonus get an entry.
                if (leash > 0f || level > 0f)
                {
                    Animals[animal] = new Stats
                    {
                        Damage = leash + level / 100f,
                        Speed = 0.5f * level / 100f
                    };
                }
            }
        }

        /// <summary>
        /// An animal carrying a non-zero el-spirit value counts as summoned. Otherwise the prefab's
        /// Tameable decides: an unsummon distance, a logout unsummon timer or an owner level-up
        /// skill marks it as summoned.
        /// </summary>
        internal static bool Summoned(Character animal)
        {
            ZNetView nview = animal.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo != null && zdo.GetLong(SpiritHash) != 0L)
            {
                return true;
            }

            // Without a valid ZDO, the hash of the prefab name serves as the cache key.
            int prefab = zdo != null ? zdo.GetPrefab() : Utils.GetPrefabName(animal.gameObject).GetStableHashCode();
            if (!SummonedByPrefab.TryGetValue(prefab, out bool summoned))
            {
                Tameable tame = animal.GetComponent<Tameable>();
                summoned = tame != null && (tame.m_unsummonDistance > 0f
                    || tame.m_unsummonOnOwnerLogoutSeconds > 0f
                    || tame.m_levelUpOwnerSkill != Skills.SkillType.None);
                SummonedByPrefab[prefab] = summoned;
            }
            return summoned;
        }

        /// <summary>The player character's ZDO is the channel between players.</summary>
        private static void Publish(Player local)
        {
            // Writes only when the level moved by more than 0.01, so an unchanged level does not
            // touch the ZDO every 2 seconds. With the skill disabled it publishes 0, so other
            // clients give no aura.
            ZNetView nview = local.m_nview;
            if (nview == null || !nview.IsValid()) { return; }

            float level = Enabled.Value ? local.GetSkillLevel(Skill) : 0f;
            ZDO zdo = nview.GetZDO();
            if (Mathf.Abs(zdo.GetFloat(SkillHash) - level) > 0.01f)
            {
                zdo.Set(SkillHash, level);
            }
        }

        /// <summary>
        /// The leash damage share stored on the animal; it counts only while leash features are on.
        /// </summary>
        private static float LeashBonus(ZDO zdo)
        {
            if (!Plugin.On)
            {
                return 0f;
            }
            float value = zdo.GetFloat(Plugin.BonusHash);
            // No holder and not tied to a post: the bonus is stale.
            if (value > 0f && zdo.GetLong(Plugin.HolderHash) == 0L && !Posts.IsTied(zdo))
            {
                // The owner clears the stale value in the ZDO, so other clients also stop seeing
                // it.
                zdo.Set(Plugin.BonusHash, 0f);
                return 0f;
            }
            return value;
        }

        /// <summary>
        /// Sets max health to base health * (1 + leash + 2 * level / 100) and heals by the care
        /// level. The unscaled base and the applied factor are kept on the ZDO, so repeated passes
        /// do not compound the scaling.
        /// </summary>
        private static void Apply(Character animal, ZDO zdo, float leash, float level,
            float healLevel, float dt)
        {
            // Fainted and dead animals are skipped; the cheap AnyFainted check comes first, so the
            // per-animal lookup only runs while some animal is fainted.
            if (Bonds.AnyFainted && Bonds.IsFainted(animal) || animal.GetHealth() <= 0f)
            {
                return;
            }

            float factor = 1f + leash + 2f * level / 100f;
            float max = animal.GetMaxHealth();
            // Example: base 200 at factor 1.5 has max 300; the next pass finds 300 within max(1,
            // 3) of 200 * 1.5 and keeps 200 as the base. If the max had been reset to 200, that
            // max becomes the base.
            float stored = zdo.GetFloat(HpBaseHash);
            float previous = zdo.GetFloat(HpFactorHash, 1f);
            // Only adopt the stored base health while the current max health still matches
            // it times the stored factor; otherwise the current max health is the base.
            float original = stored > 0f && Mathf.Abs(max - stored * previous)
                <= Mathf.Max(1f, max * 0.01f) ? stored : max;
            // A base of zero or less cannot be scaled.
            if (original <= 0f)
            {
                return;
            }

            float wanted = original * factor;
            // A tolerance of 0.5 health or 0.5% keeps float drift from rewriting the health every
            // pass.
            if (Mathf.Abs(max - wanted) > Mathf.Max(0.5f, wanted * 0.005f))
            {
                // The health fraction is kept across the change. Example: 150 of 300 moving to a
                // max of 260 gives 130; the result is at least 1, so rescaling never kills.
                float share = max > 0f ? Mathf.Clamp01(animal.GetHealth() / max) : 1f;
                animal.SetMaxHealth(wanted);
                animal.SetHealth(Mathf.Max(1f, share * wanted));
                max = wanted;
            }

            // Without a bonus, the stored base is cleared, so a later change to the species'
            // health is not mistaken for an old base.
            if (factor <= 1.0001f)
            {
                if (stored > 0f)
                {
                    zdo.Set(HpBaseHash, 0f);
                    zdo.Set(HpFactorHash, 1f);
                }
            }
            else
            {
                if (Mathf.Abs(stored - original) > 0.01f)
                {
                    zdo.Set(HpBaseHash, original);
                }
                // The factor is rewritten only when it changed by more than HealPercentPerLevel.
                if (Mathf.Abs(previous - factor) > HealPercentPerLevel)
                {
                    zdo.Set(HpFactorHash, factor);
                }
            }

            // Healing uses own + care as they are, without BonusShare or SkillShare; it needs a
            // positive dt, so the first pass never heals.
            if (healLevel > 0f && dt > 0f && animal.GetHealth() < max)
            {
                // Heal() synchronizes over the network; the owner applies it and the others follow.
                animal.Heal(HealPerSecond(healLevel, max) * dt, false);
            }
        }

        /// <summary>
        /// Feed cooldowns on this client: the key is the animal's uid plus the feeder's player id
        /// (or his session), and the value is the Time.time when feeding may give XP again. It is
        /// pruned every 2 seconds and cleared per connection.
        /// </summary>
        private static readonly Dictionary<string, float> FeedUntil = new Dictionary<string, float>();
        /// <summary>
        /// Reusable buffer: expired keys are collected first, because a Dictionary must not be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<string> Expired = new List<string>();

        private static void Prune()
        {
            // An empty map skips the scan.
            if (FeedUntil.Count == 0) { return; }
            Expired.Clear();
            float now = Time.time;
            foreach (KeyValuePair<string, float> pair in FeedUntil)
            {
                if (pair.Value <= now) { Expired.Add(pair.Key); }
            }
            foreach (string key in Expired) { FeedUntil.Remove(key); }
        }

        /// <summary>
        /// Handles an animal eating marked food. The owner records the feeder's session, player id
        /// and level on the animal, and the feeder gets FeedXp, at most once per FeedCooldown per
        /// animal. A negative skill means the dropper's level is unknown.
        /// </summary>
        internal static void Fed(Tameable tame, long dropper, long dropperId, float skill)
        {
            ZNetView nview = tame.m_nview;
            if (dropper == 0L || nview == null || !nview.IsValid()) { return; }

            ZDO animal = nview.GetZDO();
            // The player id from the food wins; otherwise it is looked up from the session, and it
            // may stay 0.
            long feeder = dropperId != 0L ? dropperId : PlayerIdOfSession(dropper);

            // The owner remembers who fed the animal last, and at which Tierpflege level.
            if (nview.IsOwner())
            {
                long storedSession = animal.GetLong(FeederHash, 0L);
                long storedId = animal.GetLong(FeederIdHash, 0L);
                // A feeder change is judged by player id when both ids are known, otherwise by
                // session, since sessions differ between connections of the same player.
                bool changed = feeder != 0L && storedId != 0L
                    ? feeder != storedId : storedSession != dropper;
                if (storedSession != dropper)
                {
                    animal.Set(FeederHash, dropper);
                }
                if (storedId != feeder)
                {
                    animal.Set(FeederIdHash, feeder);
                }
                // A known level is written when it differs. An unknown level (negative) is written
                // only when the feeder changed; BreederSkill then treats it as unremembered and
                // asks the new feeder's live skill.
                if (skill >= 0f
                    ? Mathf.Abs(animal.GetFloat(FeederSkillHash, -1f) - skill) > 0.001f
                    : changed)
                {
                    animal.Set(FeederSkillHash, skill);
                }
            }

            // Example key: "12345:678:9001", meaning uid user, uid id, then the feeder id or else
            // the dropper session.
            string key = animal.m_uid.UserID + ":" + animal.m_uid.ID + ":"
                + (feeder != 0L ? feeder : dropper);
            float until;
            // The cooldown is only started when XP is actually granted, so with feeding XP off no
            // entries pile up.
            if (Enabled.Value && FeedXp.Value > 0f
                && (!FeedUntil.TryGetValue(key, out until) || Time.time >= until))
            {
                FeedUntil[key] = Time.time + FeedCooldown.Value;
                long sessionNow = SessionOfPlayer(feeder);
                // The WisdomFor multiplier is looked up with the feeder's current session when
                // known, else with the session from the food.
                GrantPlayer(feeder, dropper, FeedXp.Value * LeashUniqueEffects.WisdomFor(animal,
                    sessionNow != 0L ? sessionNow : dropper));
            }
        }

        /// <summary>Player-first awards: one XP source, so each deed is awarded exactly once.</summary>
        internal static void GrantPlayer(long playerId, long session, float amount)
        {
            // The player's current session is preferred, because the one stored on a ZDO may come
            // from an earlier connection; the given session is the fallback.
            long now = SessionOfPlayer(playerId);
            Grant(now != 0L ? now : session, amount);
        }

        /// <summary>
        /// Finds a player's session: first among loaded Player objects, then in the network player
        /// list by matching the character ZDO's player id, in which case the character's owner
        /// UserID is returned. Gives 0 for id 0 or no match.
        /// </summary>
        internal static long SessionOfPlayer(long playerId)
        {
            if (playerId != 0L)
            {
                foreach (Player candidate in Player.GetAllPlayers())
                {
                    if (candidate != null && candidate.GetPlayerID() == playerId)
                    {
                        return Links.Session(candidate);
                    }
                }

                if (ZNet.instance != null && ZDOMan.instance != null)
                {
                    foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    {
                        ZDO c = info.m_characterID.IsNone()
                            ? null : ZDOMan.instance.GetZDO(info.m_characterID);
                        if (c != null && c.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                        {
                            return info.m_characterID.UserID;
                        }
                    }
                }
            }

            return 0L;
        }

        /// <summary>
        /// The reverse lookup: a loaded player tied to the session, else the character ZDO of the
        /// player-list entry whose UserID equals the session; 0 when nothing matches.
        /// </summary>
        internal static long PlayerIdOfSession(long session)
        {
            Player tied = Links.FindBySession(session);
            if (tied != null) { return tied.GetPlayerID(); }

            if (session != 0L && ZNet.instance != null && ZDOMan.instance != null)
            {
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    if (info.m_characterID.UserID == session)
                    {
                        ZDO c = ZDOMan.instance.GetZDO(info.m_characterID);
                        return c != null ? c.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    }
                }
            }
            return 0L;
        }

        internal static long FeederSession(ZDO zdo)
        {
            // The remembered player's live session beats the session stored at feed time.
            long current = SessionOfPlayer(zdo.GetLong(FeederIdHash, 0L));
            return current != 0L ? current : zdo.GetLong(FeederHash);
        }

        internal static void CopyFeederId(ZDO from, ZDO to)
        {
            // An id of 0 is not copied, so an existing id on the target stays.
            long id = from.GetLong(FeederIdHash, 0L);
            if (id != 0L) { to.Set(FeederIdHash, id); }
        }

        /// <summary>
        /// Awards PetXp at most once per PetCooldown per animal and player. The cooldowns live in
        /// the player's custom data and use network time, so they survive logouts.
        /// </summary>
        internal static void Pet(Player player, Tameable tame)
        {
            ZNetView nview = tame.m_nview;
            if (!Enabled.Value || PetXp.Value <= 0f || nview == null || !nview.IsValid()
                || ZNet.instance == null || Skill == Skills.SkillType.None)
            {
                return;
            }

            // Per animal per player, persistent on the player.
            double now = ZNet.instance.GetTimeSeconds();
            // The key is taken from the animal's ZDO; see AnimalKey.
            string id = AnimalKey(nview.GetZDO());
            Dictionary<string, double> pets = ReadPets(player, now);
            // The cooldown is still running while the stored time is in the future; expired
            // entries were already dropped by ReadPets.
            if (pets.TryGetValue(id, out double next) && next > now)
            {
                return;
            }

            // The cooldown is saved before the skill is raised; every pet rewrites the whole
            // stored list.
            pets[id] = now + PetCooldown.Value;
            WritePets(player, pets);
            player.RaiseSkill(Skill, PetXp.Value * LeashUniqueEffects.WisdomFor(nview.GetZDO(),
                Links.Session(player)));
        }

        private static string AnimalKey(ZDO zdo)
        {
            // Valheim's UIDs are reused once a zone unloads, so the prefab hash and the spawn
            // time make up the key when a spawn time is known.
            long spawn = zdo.GetLong(ZDOVars.s_spawnTime);
            // Without a spawn time, the uid is the only key available.
            if (spawn == 0L)
            {
                return zdo.m_uid.UserID + ":" + zdo.m_uid.ID;
            }
            // Example: prefab hash 1234 spawned at 5678 gives "1234:5678", in invariant culture so
            // the stored text parses the same everywhere.
            return zdo.GetPrefab().ToString(CultureInfo.InvariantCulture) + ":"
                + spawn.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the stored list and keeps only running cooldowns. An entry whose end lies beyond
        /// now + PetCooldown + 1 is also dropped, so lowering the setting shortens old waits.
        /// </summary>
        private static Dictionary<string, double> ReadPets(Player player, double now)
        {
            var result = new Dictionary<string, double>();
            string data;
            if (player.m_customData == null
                || !player.m_customData.TryGetValue(PetKey, out data)
                || string.IsNullOrEmpty(data))
            {
                return result;
            }

            // Entries from a much longer cooldown than the current setting go as well.
            double limit = now + PetCooldown.Value + 1.0;
            foreach (string entry in data.Split(';'))
            {
                // The last '=' splits key from time; split > 0 rejects entries with an empty key.
                int split = entry.LastIndexOf('=');
                double until;
                if (split > 0
                    && double.TryParse(entry.Substring(split + 1),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out until)
                    && until > now && until <= limit)
                {
                    result[entry.Substring(0, split)] = until;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the map back as "key=seconds" entries joined by ';', with the seconds rounded to
        /// whole numbers; without custom data nothing is saved.
        /// </summary>
        private static void WritePets(Player player, Dictionary<string, double> pets)
        {
            if (player.m_customData == null) { return; }

            var builder = new StringBuilder();
            foreach (KeyValuePair<string, double> pair in pets)
            {
                builder.Append(builder.Length > 0 ? ";" : "")
                    .Append(pair.Key).Append('=')
                    .Append(pair.Value.ToString("0", CultureInfo.InvariantCulture));
            }
            player.m_customData[PetKey] = builder.ToString();
        }

        /// <summary>Marks dropped food with the session of the player who dropped it. The eater
        /// may then be somewhere else (dedicated server, or a hook that only sees another client).</summary>
        internal static void MarkDropper(ItemDrop item, long session, long playerId, float skill)
        {
            // Only the item's owner writes, and only for food. A session of 0 or a disabled skill
            // leaves the item unmarked, so eating it later gives no feed XP.
            if (session == 0L || item == null || !Enabled.Value || !IsFood(item.m_itemData)
                || item.m_nview == null || !item.m_nview.IsValid() || !item.m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = item.m_nview.GetZDO();
            zdo.Set(DropperHash, session);
            // Clamped to the same 0..100 range that BreederSkill uses.
            zdo.Set(DropperSkillHash, Mathf.Clamp(skill, 0f, 100f));
            long id = playerId != 0L ? playerId : PlayerIdOfSession(session);
            if (id != 0L) { zdo.Set(DropperIdHash, id); }
        }

        /// <summary>
        /// Adds a food name on top of the scanned ones; the set is never cleared here.
        /// </summary>
        internal static void AddFood(string itemName)
        {
            FoodNames.Add(itemName);
        }

        private static readonly HashSet<string> FoodNames = new HashSet<string>();

        /// <summary>
        /// Food means an item whose shared name is among the consume items of some MonsterAI
        /// prefab, or was added through AddFood. Until ZNetScene exists, only the added names
        /// count, and the scan is tried again on the next call.
        /// </summary>
        internal static bool IsFood(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            if (!foodScanned && ZNetScene.instance != null)
            {
                foodScanned = true;
                // Every animal's accepted taming food, gathered from the loaded prefabs.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    MonsterAI ai = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
                    if (ai != null && ai.m_consumeItems != null)
                    {
                        foreach (ItemDrop consume in ai.m_consumeItems)
                        {
                            if (consume != null && consume.m_itemData?.m_shared != null)
                            {
                                FoodNames.Add(consume.m_itemData.m_shared.m_name);
                            }
                        }
                    }
                }
            }

            return FoodNames.Contains(item.m_shared.m_name);
        }

        /// <summary>The current Tierpflege level of the player of a given session.</summary>
        internal static float SkillOfSession(long session)
        {
            // Order of sources: the local skill, then the published level of a loaded player, then
            // the published level on the character ZDO found through the player list; 0 when none
            // of them applies.
            if (session == 0L || !Enabled.Value || Skill == Skills.SkillType.None)
            {
                return 0f;
            }

            Player local = Player.m_localPlayer;
            if (local != null && Links.Session(local) == session)
            {
                return local.GetSkillLevel(Skill);
            }

            Player tied = Links.FindBySession(session);
            if (tied != null)
            {
                return LevelOf(tied);
            }

            // Beyond this client's range: the player's own ZDO carries the level over the network.
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return 0f;
            }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.UserID == session)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                    return zdo != null ? zdo.GetFloat(SkillHash) : 0f;
                }
            }

            return 0f;
        }

        /// <summary>The session of the remembered feeder while present, else of the closest player.</summary>
        internal static long CaretakerOf(Character animal, ZDO zdo, float range)
        {
            // The remembered feeder counts only while a player for his session is found through
            // Links; otherwise the closest player within range is used.
            long remembered = FeederSession(zdo);
            if (remembered != 0L && Links.FindBySession(remembered) != null)
            {
                return remembered;
            }

            return Links.Session(Player.GetClosestPlayer(animal.transform.position, range));
        }

        /// <summary>
        /// Pending birth or egg record, set before a spawn and consumed by the first matching
        /// OnBorn or OnEgg; RegisterRpcs resets it.
        /// </summary>
        internal static Spawning Birth;

        /// <summary>
        /// Handles the first owned character spawned while Birth is pending. It skips the source
        /// and the parent objects themselves and marks the record Done, so it applies only once.
        /// </summary>
        internal static void OnBorn(Character born)
        {
            Spawning spawning = Birth;
            if (spawning == null || spawning.Done || born == null
                || (spawning.Source != null && born.gameObject == spawning.Source.gameObject)
                || (spawning.Parent != null && born.gameObject == spawning.Parent.gameObject))
            {
                return;
            }

            ZNetView nview = born.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) { return; }

            spawning.Done = true;
            spawning.Born = born;
            // A Growup source is a young animal turning adult: its state and feeder id move to the
            // grown character.
            if (spawning.Source is Growup)
            {
                Character child = spawning.Source.GetComponent<Character>();
                if (child != null)
                {
                    Young.CopyState(child, born);
                    ZNetView grownNview = child.m_nview;
                    if (grownNview != null && grownNview.IsValid())
                    {
                        CopyFeederId(grownNview.GetZDO(), nview.GetZDO());
                    }
                }
            }

            long breeder = 0L;
            // A birth from a parent gets an inherited level; other spawns take the level preset on
            // the record.
            float level = spawning.Parent != null
                ? BirthLevel(spawning.Parent, out breeder) : spawning.Level;
            spawning.Breeder = breeder;
            if (level > 0f)
            {
                // Capped at the newborn's species maximum; a level of 0 leaves the ZDO untouched.
                nview.GetZDO().Set(LevelHash, Mathf.Min(level, SpeciesLink.MaxLevel(born)));
            }
            if (spawning.Parent != null)
            {
                // Breed XP goes to the remembered keeper; Grant drops it when no breeder session
                // was found.
                Grant(breeder, BreedXp.Value * ParentWisdom(spawning.Parent, breeder));
            }
        }

        /// <summary>
        /// The WisdomFor multiplier from the parent's ZDO, or 1 when the parent's view is invalid.
        /// </summary>
        private static float ParentWisdom(Procreation parent, long breeder)
        {
            return parent.m_nview != null && parent.m_nview.IsValid()
                ? LeashUniqueEffects.WisdomFor(parent.m_nview.GetZDO(), breeder) : 1f;
        }

        /// <summary>
        /// Egg version of OnBorn: the inherited level is stored in the egg's custom data as text
        /// with up to two decimals, and Save persists it. EggLevel reads it back later.
        /// </summary>
        internal static void OnEgg(ItemDrop egg)
        {
            Spawning spawning = Birth;
            if (spawning?.Parent == null || spawning.Done || egg == null
                || egg.m_nview == null || !egg.m_nview.IsValid() || !egg.m_nview.IsOwner())
            {
                return;
            }

            spawning.Done = true;
            spawning.Egg = egg;
            long breeder;
            float level = BirthLevel(spawning.Parent, out breeder);
            spawning.Breeder = breeder;
            if (level > 0f)
            {
                egg.m_itemData.m_customData[LevelKey] = Mathf.Min(level,
                    SpeciesLink.MaxLevel(spawning.Parent.m_character))
                    .ToString("0.##", CultureInfo.InvariantCulture);
                egg.Save();
            }
            Grant(breeder, BreedXp.Value * ParentWisdom(spawning.Parent, breeder));
        }

        /// <summary>
        /// The level of a newborn: a random value between 75% of the parents' mean and the higher
        /// parent, plus a random bonus of up to a quarter of the keeper's Tierpflege, clamped to
        /// the species maximum. Also returns the keeper's session.
        /// </summary>
        private static float BirthLevel(Procreation parent, out long breeder)
        {
            breeder = 0L;
            Character parentCharacter = parent.m_character;
            if (parentCharacter == null || parent.m_nview == null || !parent.m_nview.IsValid() || !Enabled.Value)
            {
                return 0f;
            }

            ZDO zdo = parent.m_nview.GetZDO();
            float own = zdo.GetFloat(LevelHash);
            // The mate's level: from the hook when known, else the nearest tamed animal of
            // the same kind.
            float? mateLevel = GcHooks.GetMateLevel(parent);
            // When no mate is found, the parent's own level stands in for it.
            float mate = mateLevel ?? own;
            if (mateLevel == null)
            {
                // The mate's kind is the separate partner prefab when the species has one, else
                // the parent's own prefab.
                string kind = Utils.GetPrefabName(parent.m_seperatePartner != null
                    ? parent.m_seperatePartner : parentCharacter.gameObject);
                Character nearest = MateOf(parentCharacter, kind,
                    Mathf.Max(parent.m_partnerCheckRange, 3f));
                if (nearest != null && nearest.m_nview != null && nearest.m_nview.IsValid())
                {
                    mate = nearest.m_nview.GetZDO().GetFloat(LevelHash);
                }
            }

            // Example: own 40 and mate 20 give a range of 22.5..40; a keeper at 60 adds 0..15, so
            // the result lies between 22.5 and 55.
            float inherited = Random.Range(0.75f * (own + mate) / 2f, Mathf.Max(own, mate));
            float care = Random.Range(0f, BreederSkill(zdo, out breeder) / 4f);
            return Mathf.Clamp(inherited + care, 0f, SpeciesLink.MaxLevel(parentCharacter));
        }

        /// <summary>The keeper's Tierpflege level as remembered on the parent.</summary>
        internal static float BreederSkillOf(Procreation parent)
        {
            // 0 when the skill is off or the parent has no valid view.
            if (!Enabled.Value || parent.m_nview == null || !parent.m_nview.IsValid()) { return 0f; }
            return BreederSkill(parent.m_nview.GetZDO(), out _);
        }

        /// <summary>
        /// Uses the level remembered at feed time when one was stored (0 or more), else the
        /// keeper's live level. The result is clamped to 0..100, and 0 is returned when no feeder
        /// is known.
        /// </summary>
        private static float BreederSkill(ZDO zdo, out long breeder)
        {
            breeder = FeederSession(zdo);
            if (breeder == 0L) { return 0f; }

            float remembered = zdo.GetFloat(FeederSkillHash, -1f);
            return Mathf.Clamp(remembered >= 0f ? remembered : SkillOfSession(breeder), 0f, 100f);
        }

        /// <summary>
        /// Nearest tamed, living, non-illusion character of the same prefab name within range,
        /// other than the mother; a candidate exactly at the range limit still counts.
        /// </summary>
        private static Character MateOf(Character mother, string kind, float range)
        {
            Character best = null;
            float bestSq = range * range;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == mother || !candidate.IsTamed()
                    || candidate.IsDead() || Illusions.IsIllusion(candidate)
                    || Utils.GetPrefabName(candidate.gameObject) != kind)
                {
                    continue;
                }

                float distance = (candidate.transform.position - mother.transform.position).sqrMagnitude;
                if (distance <= bestSq)
                {
                    bestSq = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>How long an animal hesitates before following its new handler, scaled by
        /// the mix of the animal's own level and the Tierpflege of the one who starts running.</summary>
        internal static float Hesitation(Link link)
        {
            // Returns 0 when the skill is off or FollowDelay is 0.
            if (!Enabled.Value || FollowDelay.Value <= 0f)
            {
                return 0f;
            }

            // The holder's skill comes from Skills, not from the published ZDO value.
            float skill = Skill != Skills.SkillType.None && link.Holder != null
                ? link.Holder.GetSkillLevel(Skill) : 0f;
            // Animal level plus twice half the holder's Tierpflege, divided by three.
            float mix = (AnimalLevelExact(link.Tame) + skill) / 3f;
            // Example: FollowDelay 2, FollowDelayLevel 30, animal 10 and holder 20 give mix 10 and
            // a wait of 2 * (1 - 10 / 30) = 1.33 s; from mix 30 up the wait is 0. Max(1, ...)
            // guards the division.
            float wait = FollowDelay.Value * Mathf.Clamp01(1f - mix / Mathf.Max(1f, FollowDelayLevel.Value));
            // The actual pause is random between 0 and that wait.
            return wait > 0f ? Random.Range(0f, wait) : 0f;
        }

        internal static int AnimalLevel(Tameable tame)
        {
            // Whole levels only: 37.9 shows as 37.
            return Mathf.FloorToInt(AnimalLevelExact(tame));
        }

        /// <summary>The level with fraction.</summary>
        internal static float AnimalLevelExact(Tameable tame)
        {
            // 0 for a missing tameable or an invalid view.
            ZNetView nview = tame != null ? tame.m_nview : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(LevelHash) : 0f;
        }

        /// <summary>Inserts the level after the name at the start of a text: "Lox (Lvl 37)".</summary>
        internal static string WithLevel(Tameable tame, string text)
        {
            // Levels below 1 leave the text unchanged.
            int level = AnimalLevel(tame);
            if (level < 1) { return text; }

            string name = tame.GetName();
            // The level is inserted only when the text begins with the exact name (ordinal
            // comparison); otherwise the text is returned unchanged.
            return name.Length > 0 && text.StartsWith(name, System.StringComparison.Ordinal)
                ? name + " (Lvl " + level + ")" + text.Substring(name.Length)
                : text;
        }

        internal static float EggLevel(ItemDrop.ItemData item)
        {
            float value;
            // 0 when the item has no stored level or the text does not parse as an
            // invariant-culture float.
            return item?.m_customData != null
                && item.m_customData.TryGetValue(LevelKey, out string text)
                && float.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        /// <summary>
        /// Draws a 64x64 paw. A pixel whose centre lies inside one of the ellipses gets that
        /// ellipse's colour, with the outer ring (normalised distance above 0.72) in the outline
        /// colour. The first ellipse that contains the pixel wins, and pixels outside all ellipses
        /// stay transparent.
        /// </summary>
        private static Sprite PawIcon()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color paw = new Color(0.93f, 0.86f, 0.72f, 1f);
            Color outline = new Color(0.35f, 0.24f, 0.14f, 1f);

            // Toes above, a pad below.
            var shapes = new[]
            {
                (new Vector2(32f, 22f), new Vector2(14f, 12f)),
                (new Vector2(14f, 38f), new Vector2(6f, 7.5f)),
                (new Vector2(25f, 48f), new Vector2(6f, 7.5f)),
                (new Vector2(39f, 48f), new Vector2(6f, 7.5f)),
                (new Vector2(50f, 38f), new Vector2(6f, 7.5f))
            };

            // Texture rows count from the bottom, so the larger y values of the toes put them
            // above the pad.
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color color = clear;
                    foreach ((Vector2 c, Vector2 r) in shapes)
                    {
                        float dx = (x + 0.5f - c.x) / r.x;
                        float dy = (y + 0.5f - c.y) / r.y;
                        float distance = dx * dx + dy * dy;
                        if (distance <= 1f)
                        {
                            color = distance > 0.72f ? outline : paw;
                            break;
                        }
                    }
                    texture.SetPixel(x, y, color);
                }
            }

            // Apply uploads the pixels set above; without it the sprite would not show them.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Per-animal results, read by LeashUniqueEffects: damage fraction (leash + care)
        /// and movement-speed fraction (half of the care part).</summary>
        internal static readonly Dictionary<Character, Stats> Animals = new Dictionary<Character, Stats>();

        /// <summary>
        /// A pending birth or egg. Parent is set for breeding, Source for other spawns such as
        /// growing up, and Level for a preset level. Done, Born, Egg and Breeder are filled in once
        /// the spawn is handled.
        /// </summary>
        internal sealed class Spawning
        {
            public Procreation Parent;
            public Component Source;
            public float Level;
            public bool Done;
            public Character Born;
            public ItemDrop Egg;
            public long Breeder;
        }

        /// <summary>
        /// The per-animal fractions from Tick: 0.25 in Damage means +25%.
        /// </summary>
        internal struct Stats
        {
            public float Damage;
            public float Speed;
        }

        /// <summary>
        /// Float on the animal's ZDO holding its level with fraction.
        /// </summary>
        internal static readonly int LevelHash = LevelKey.GetStableHashCode();
        /// <summary>
        /// The animal's unscaled max health, kept while a health factor is applied; 0 when no bonus
        /// is active.
        /// </summary>
        private static readonly int HpBaseHash = "gc_care_hpbase".GetStableHashCode();
        /// <summary>
        /// The factor last applied to the stored base; it defaults to 1 when unset.
        /// </summary>
        private static readonly int HpFactorHash = "gc_care_hpfactor".GetStableHashCode();
    }

}
