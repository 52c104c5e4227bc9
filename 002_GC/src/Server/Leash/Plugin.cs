/*
 * Holds the leash settings, the tier table and the length, wear and bonus formulas, and wires the
 * leash feature into the game. Init binds the config entries, hooks their change handlers and
 * registers prefab callbacks. CreateItems then builds one craftable leash per tier whose materials
 * exist and records it in ByItemName, which IsLeash reads. Update calls each subsystem's per-frame
 * tick through Guard, so one failing part does not stop the others. TierAt and RetiredLevels map
 * stored tier levels from older worlds onto the current tiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>
    /// Tierleinen (Leine mit 1–8 in die Hand nehmen, E am zahmen Tier, Linksklick schickt hin,
    /// Rechtsklick greift an; E am Zaun/Pfosten bindet sie an): sieben Leinenstufen von Hirschleder bis
    /// Elchhaut. Bibliothek: Jotunn.
    /// </summary>
    internal static class Plugin
    {
        /// <summary>
        /// Forwards to LeashAnchor's logger, so every leash message goes to one log source.
        /// </summary>
        internal static ManualLogSource Log => LeashAnchor.Log;
        /// <summary>
        /// The config entries stay null until Init runs, so reading any of them earlier throws.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<float> SlipDistance = null!;
        internal static ConfigEntry<float> CheckInterval = null!;
        internal static ConfigEntry<int> DurabilityStep = null!;
        internal static ConfigEntry<bool> PortalTravel = null!;
        internal static ConfigEntry<float> ChaseDistance = null!;
        internal static ConfigEntry<int> CommandMinLevel = null!;
        internal static ConfigEntry<float> CommandCooldown = null!;
        internal static ConfigEntry<float> IllusionCooldown = null!;
        internal static ConfigEntry<string> AnimalRules = null!;
        internal static ConfigEntry<string> PostPieces = null!;
        internal static ConfigEntry<bool> WhistlesEnabled = null!;

        /// <summary>
        /// The string keys are used as they are, while the fields below hash their names once with
        /// GetStableHashCode, which gives the same value on every run and machine.
        /// </summary>
        internal const string KeyHolder = "gc_leash_holder";
        internal const string KeyTier = "gc_leash_tier";
        internal const string KeyItemId = "gc_leash_id";
        /// <summary>Folgeabstand eines Trugbilds an der Leine.</summary>
        internal const float IllusionFollowLength = 2.0f;

        /// <summary>
        /// Several of these hashes come from the same strings as the string keys above, so a
        /// renamed key must be renamed in both places.
        /// </summary>
        internal static readonly int HolderHash = "gc_leash_holder".GetStableHashCode();
        internal static readonly int TierHash = "gc_leash_tier".GetStableHashCode();
        internal static readonly int TiedHash = "gc_leash_tied".GetStableHashCode();
        internal static readonly int PostHash = "gc_leash_post".GetStableHashCode();
        internal static readonly int DurabilityHash = "gc_leash_dura".GetStableHashCode();
        internal static readonly int LeashIdHash = "gc_leash_lid".GetStableHashCode();
        internal static readonly int EscapedHash = "gc_leash_escaped".GetStableHashCode();
        internal static readonly int BonusHash = "gc_leash_bonus".GetStableHashCode();
        internal static readonly int MinLengthHash = "gc_leash_min".GetStableHashCode();
        internal static readonly int MaxLengthHash = "gc_leash_max".GetStableHashCode();

        /// <summary>Alle Leinen-Stufen, aufsteigend.</summary>
        internal static readonly Tier[] Tiers = new Tier[]
        {
            new Tier { Level = 2, Rank = 1, Material = "DeerHide", Amount = 5, Station = 1,
                MinLength = 2.0f, MaxLength = 5.0f, MaxLength4 = 6.5f, Durability = 1.0f, Color = new Color(0.72f, 0.54f, 0.34f) },
            new Tier { Level = 3, Rank = 2, Material = "TrollHide", Amount = 4, Station = 2,
                MinLength = 3.2f, MaxLength = 7.25f, MaxLength4 = 8.75f, Durability = 2.0f, Color = new Color(0.40f, 0.50f, 0.62f) },
            new Tier { Level = 5, Rank = 3, Material = "WolfPelt", Amount = 4, Bar = "Iron", BarAmount = 2, Station = 3,
                MinLength = 4.5f, MaxLength = 9.5f, MaxLength4 = 11.0f, Durability = 3.0f, Color = new Color(0.86f, 0.86f, 0.90f) },
            new Tier { Level = 6, Rank = 4, Material = "LoxPelt", Amount = 3, Bar = "BlackMetal", BarAmount = 2, Station = 3,
                MinLength = 5.7f, MaxLength = 12.0f, MaxLength4 = 13.75f, Durability = 4.0f, Color = new Color(0.64f, 0.50f, 0.32f) },
            new Tier { Level = 7, Rank = 5, Material = "ScaleHide", Amount = 4, Bar = "BlackMetal", BarAmount = 2, Station = 4,
                MinLength = 6.9f, MaxLength = 15.0f, MaxLength4 = 17.25f, Durability = 5.0f, Color = new Color(0.45f, 0.64f, 0.56f) },
            new Tier { Level = 8, Rank = 6, Material = "AskHide", Amount = 4, Bar = "FlametalNew", BarAmount = 2, Station = 4,
                MinLength = 8.2f, MaxLength = 18.75f, MaxLength4 = 21.75f, Durability = 19.0f / 3.0f, Color = new Color(0.66f, 0.30f, 0.24f) },
            new Tier { Level = 10, Rank = 7, Material = "MooseHide", Amount = 4, Bar = "Gold", BarAmount = 2, Station = 4,
                MinLength = 9.4f, MaxLength = 23.5f, MaxLength4 = 27.25f, Durability = 8.0f, Color = new Color(0.50f, 0.38f, 0.26f) },
        };

        /// <summary>Level-Mapping alter Welten: entfallene Stufen-Levels zeigen auf die Stufe, die sie ersetzt.</summary>
        private static readonly Dictionary<int, int> RetiredLevels = new Dictionary<int, int>
        {
            [1] = 2, [4] = 3, [9] = 10,
        };

        /// <summary>Prefab-Namen entfallener Leinen und die Leine, die sie ersetzt.</summary>
        internal static readonly Dictionary<string, string> RetiredPrefabs = new Dictionary<string, string>
        {
            ["GC_Leash_LeatherScraps"] = "GC_Leash_DeerHide", ["GC_Leash_BjornHide"] = "GC_Leash_TrollHide", ["GC_Leash_SealHide"] = "GC_Leash_MooseHide",
        };

        /// <summary>
        /// All derived values below read the Tiers table, so Tiers must stay declared above them:
        /// static initializers run in textual order, and Tiers would still be null.
        /// LongestMaxLength is 27.25 (MooseHide at quality 4), so KnotCheckRadius is 27.25 × 1.15 +
        /// 2 ≈ 33.34 m.
        /// </summary>
        internal static bool On => Enabled.Value;

        /// <summary>Höchste Endlänge (Qualität 4) aller Stufen.</summary>
        internal static readonly float LongestMaxLength = Tiers.Max(t => t.MaxLength4);
        /// <summary>Suchradius für Anbindungen: Zuggrenze der längsten Leine plus 2 m.</summary>
        internal static float KnotCheckRadius => DragFrom(LongestMaxLength) + 2f;
        /// <summary>Bis zu dieser Länge hin ist die Leine frei: sie ruht oder hängt durch.</summary>
        internal static float FreeUntil(float maxLength) => maxLength * FreePart;
        /// <summary>Ab hier (Höchstlänge + 15 %) zieht die Leine.</summary>
        internal static float DragFrom(float maxLength) => maxLength * StretchPart;
        /// <summary>Sicherung: so viele Meter hinter der Zuggrenze (Höchstlänge + 15 %) rutscht die Leine aus der Hand.</summary>
        internal static float SlipFrom(float maxLength) => DragFrom(maxLength) + SlipDistance.Value;

        /// <summary>Die volle Leine wird je höherer Qualität um so viel länger.</summary>
        internal const float MinLengthPerQuality = 0.2f;
        /// <summary>Frei durchhängend bis 90 % der Höchstlänge, ziehend von 1,15-fach an.</summary>
        internal const float FreePart = 0.9f;
        /// <summary>
        /// For a 5 m leash: slack up to 4.5 m, pulling from 5.75 m, and with the default
        /// SlipDistance of 12 it slips out of the hand at 17.75 m.
        /// </summary>
        internal const float StretchPart = 1.15f;

        /// <summary>Eingestellte Leinenlänge des Items (CustomData); ohne Eintrag die volle.</summary>
        internal const string KeyLength = "gc_leash_len";
        /// <summary>Kürzeste einstellbare Leine und Schrittweite der Einstellung.</summary>
        internal const float ShortestLength = 1f, LengthStep = 0.5f;

        /// <summary>
        /// Quality is clamped to 1..MaxQuality; each level adds 0.2 m, so DeerHide at quality 4
        /// gives 2.0 + 0.6 = 2.6 m. MaxLength interpolates the tier's MaxLength toward MaxLength4
        /// by (quality − 1) / 3, but stays at least 1 m above MinLength.
        /// </summary>
        internal static float MinLength(Tier tier, int quality) => tier.MinLength + MinLengthPerQuality * (Math.Max(1, Math.Min(MaxQuality, quality)) - 1);
        /// <summary>
        /// Example: TrollHide at quality 2 gives 7.25 + (8.75 − 7.25) / 3 = 7.75, well above the
        /// floor of 3.4 + 1 = 4.4.
        /// </summary>
        internal static float MaxLength(Tier tier, int quality) => Mathf.Max(MinLength(tier, quality) + 1f, Mathf.Lerp(tier.MaxLength, tier.MaxLength4, (Math.Max(1, Math.Min(MaxQuality, quality)) - 1) / (float)(MaxQuality - 1)));

        /// <summary>Eingestellte Leinenlänge des Items, geklemmt zwischen der kürzesten (1 m) und der vollen Leine der Qualität. Keine Länge gesetzt: die volle.</summary>
        internal static float SetLength(Tier tier, ItemDrop.ItemData? item, int quality)
        {
            // The full leash here is MinLength of the tier and quality, not MaxLength.
            float full = MinLength(tier, quality);
            // No custom data, no length entry, or text that does not parse all fall back to the
            // full length. Invariant culture makes "2.5" parse on any system locale.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(KeyLength, out string raw) || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float set)) { return full; }
            // A stored value outside 1 m to full is clamped, so an old setting left over from a
            // higher quality cannot exceed the current leash.
            return Mathf.Clamp(set, ShortestLength, full);
        }
        /// <summary>Anteil der eingestellten Länge an der vollen Leine: 1 ist die volle Leine, kleiner die kürzere.</summary>
        internal static float LengthRatio(Tier tier, ItemDrop.ItemData? item, int quality) => SetLength(tier, item, quality) / MinLength(tier, quality);
        /// <summary>Lage der eingestellten Länge zwischen 1 m (0) und der vollen Leine (1); ist die volle Leine nicht länger als 1 m, immer 1.</summary>
        private static float LengthShare(Tier tier, ItemDrop.ItemData? item, int quality)
        {
            // Example: full 2.0 m with 1.5 m set gives (1.5 − 1) / (2 − 1) = 0.5.
            float full = MinLength(tier, quality);
            // The guard avoids dividing by zero or a negative span when the full leash is 1 m or
            // shorter.
            return full <= 1f ? 1f : Mathf.Clamp01((SetLength(tier, item, quality) - 1f) / (full - 1f));
        }
        /// <summary>Faktor auf den Leinenschaden: 1,5 bei 1 m bis 0,9 bei voller Leine.</summary>
        internal static float WearFactor(Tier tier, ItemDrop.ItemData? item, int quality) => WearFactorAt(tier, SetLength(tier, item, quality), quality);
        /// <summary>Der Schadensfaktor je Eingabelänge, nicht nur je eingestellter.</summary>
        internal static float WearFactorAt(Tier tier, float minLength, int quality)
        {
            // Takes any length, not just the stored one, so callers can ask about a length before
            // it is set.
            float full = MinLength(tier, quality);
            // Lengths outside 1 m to full are clamped to share 0 or 1.
            float share = full <= 1f ? 1f : Mathf.Clamp01((minLength - 1f) / (full - 1f));
            // The upper end reuses FreePart (0.9), so changing that constant also changes wear.
            // Example: share 0.5 gives 1.5 + (0.9 − 1.5) × 0.5 = 1.2.
            return Mathf.Lerp(1.5f, FreePart, share);
        }
        /// <summary>Knotenschaden: die Hälfte bei 1 m, das Ganze bei voller Leine.</summary>
        internal static float KnotDamageFactor(Tier tier, ItemDrop.ItemData? item, int quality) => Mathf.Lerp(0.5f, 1f, LengthShare(tier, item, quality));

        /// <summary>Bonus der Leine auf das angeleinte Tier (als Anteil), je Stufe zwischen Qualität 1 und 4 gestaffelt.</summary>
        internal static float LeashBonus(Tier tier, int quality)
        {
            // Rank is clamped to the table size and made zero-based, so an out-of-range rank takes
            // the nearest end of the bonus chain.
            int chain = Mathf.Clamp(tier.Rank, 1, Tiers.Length) - 1;
            // Quality 1 takes BonusQ1, quality 4 takes BonusQ4, and 2 and 3 fall one and two
            // thirds of the way between them.
            return Mathf.Lerp(BonusQ1[chain], BonusQ4[chain], (Math.Max(1, Math.Min(MaxQuality, quality)) - 1) / (float)(MaxQuality - 1));
        }

        /// <summary>
        /// Builds a bonus per rank, starting at 0.1 and rising by 0.9/7 ≈ 0.129 per rank, plus a
        /// third of that step per upgrade. Each rank is at least 1.25 times the one before it. With
        /// no upgrades this gives 0.1, 0.229, 0.357, 0.486, 0.614, then 0.768 and 0.960, where the
        /// 1.25 rule lifts the last two. BonusQ1 and BonusQ4 are computed once, at type
        /// initialization.
        /// </summary>
        private static float[] BonusChain(int upgrades)
        {
            float step = FreePart / Tiers.Length;
            float[] chain = new float[Tiers.Length];
            for (int i = 0; i < chain.Length; i++) { float c = 0.1f + step * i + step / 3f * upgrades; chain[i] = i == 0 ? c : Mathf.Max(c, chain[i - 1] * 1.25f); }
            return chain;
        }
        // Qualitaet 1 (ohne Aufwertung) und Qualitaet 4 (drei Aufwertungen).
        private static readonly float[] BonusQ1 = BonusChain(0), BonusQ4 = BonusChain(3);

        /// <summary>
        /// Order matters here: the config entries must exist before the change handlers are
        /// attached and before Ranks.Reload runs. Items themselves are only built later, when
        /// Jotunn reports that the vanilla prefabs are available.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            // LeashBar binds its own settings first, before the leash section.
            LeashBar.Init(Config);
            // Every leash setting is bound in the "7 - Leash" section; the ranges given below
            // clamp what the config accepts.
            Enabled = Gc.BindSynced(Config, "7 - Leash", "Enabled", true, "Tierleinen: Leine mit 1–8 in die Hand nehmen, E am gezähmten Tier leint an oder löst, E am Pfosten bindet an; Linksklick schickt das Tier hin, Rechtsklick lässt es angreifen (wird vom Server vorgegeben, auch im Menü GC Option).", null);
            SlipDistance = Gc.BindSynced(Config, "7 - Leash", "SlipDistance", 12f, "Sicherung: So viele Meter hinter der Zuggrenze (Höchstlänge + 15 %) rutscht die Leine aus der Hand, das Tier ist frei (wie in Minecraft). Das passiert nur, wenn die Leine das Tier nicht nachziehen kann, etwa über eine tiefe Kante.", new AcceptableValueRange<float>(5f, 50f));
            CheckInterval = Gc.BindSynced(Config, "7 - Leash", "CheckInterval", 1f, "Je so viele Sekunden, die die Leine über ihre Höchstlänge gedehnt ist, verliert sie so viel Haltbarkeit, wie das Tier Leinenlast hat (gezählt wird die Zeit, nicht einzelne Stichproben). Kämpfen in Reichweite kostet nichts.", new AcceptableValueRange<float>(0.25f, 10f));
            DurabilityStep = Gc.BindSynced(Config, "7 - Leash", "DurabilityPerLeashTier", 30, "Haltbarkeit pro Leinenstufe: Hirschleder 30, Trollleder 60, Wolfspelz 90 … Asksvin-Haut 190, Elchhaut 240 (Kai, 19.10.2026: eine Leine je Biom; 27.10.2026: je Leine mindestens ×1,25). Löst DurabilityPerTier ab.", new AcceptableValueRange<int>(1, 100));
            PortalTravel = Gc.BindSynced(Config, "7 - Leash", "PortalTravel", true, "Angeleinte Tiere kommen bei Teleports mit: durch Portale und in Dungeons (hinein und hinaus).", null);
            ChaseDistance = Gc.BindSynced(Config, "7 - Leash", "ChaseDistance", 20f, "Angeleinte Tiere kämpfen, bis der Gegner tot oder weiter als so viele Meter von ihnen weg ist; dann folgen sie wieder dem Spieler.", new AcceptableValueRange<float>(5f, 60f));
            CommandMinLevel = Gc.BindSynced(Config, "7 - Leash", "CommandMinLevel", 10, "Befehle mit der Leine in der Hand (Linksklick hinschicken, Rechtsklick angreifen) nimmt ein Tier erst ab dieser Stufe an (Stufe gezüchteter Tiere, Tierpflege; gezähmte Tiere haben Stufe 0). Gilt nur, wenn die Tierpflege an ist.", new AcceptableValueRange<int>(0, 150));
            CommandCooldown = Gc.BindSynced(Config, "7 - Leash", "CommandCooldown", 60f, "Pause in Sekunden nach einem Befehl, je Tier. Sie wird um den Durchschnitt aus Tier-Stufe und halber Tierpflege-Stufe des Spielers in Prozent kürzer (Kai, 19.10.2026: Tierpflege zählt halb; 20 und 20: 15 % kürzer; ab 100 %: keine Pause).", new AcceptableValueRange<float>(0f, 600f));
            IllusionCooldown = Gc.BindSynced(Config, "7 - Leash", "IllusionCooldown", 300f, "Lokis Blendwerk (EpicLoot): Ein getötetes Trugbild kehrt nach so vielen Sekunden von selbst zurück, solange das Tier an der Leine hängt. Die Zeit läuft in der Leine weiter, auch wenn man neu anleint.", new AcceptableValueRange<float>(10f, 3600f));
            AnimalRules = Gc.BindSynced(Config, "7 - Leash", "AnimalRules", "", "Eigene Leinenlast (0,5 bis 10, Kommazahl mit Punkt) für Tiere, z. B. aus anderen Mods: Prefab=Leinenlast, durch Komma getrennt, * als Platzhalter. Beispiel: MyBear=2.5, MyMod_*=3. Gilt vor allen eingebauten Regeln und vor Regeln anderer Mods.", null);
            PostPieces = Gc.BindSynced(Config, "7 - Leash", "PostPieces", "*pole*, *fence*, *pillar*, *wall*", "Bauteile, an die man Tiere anbinden kann: Pfosten, Zäune, Mauern (Prefab-Namen, durch Komma getrennt, * als Platzhalter). Bauteile mit eigener Benutzen-Funktion (Tore, Fackeln) werden ausgelassen. Gilt für Bauteile, die danach geladen werden.", null);
            // Switching Enabled turns the recipes of both the leashes and the whistles on or off
            // without a restart.
            Enabled.SettingChanged += (_, _) => { ApplyRecipes(); Whistles.ApplyRecipes(); };
            // A new durability step rewrites the prefabs and clamps the items the local player
            // carries; see ApplyDurability.
            DurabilityStep.SettingChanged += (_, _) => ApplyDurability();
            AnimalRules.SettingChanged += (_, _) => Ranks.Reload();
            PostPieces.SettingChanged += (_, _) => Posts.RulesChanged();
            // Whistles is bound after the other handlers; its own handler only refreshes the
            // whistle recipes.
            WhistlesEnabled = Gc.BindSynced(Config, "7 - Leash", "Whistles", true, "Tierpfeifen (vier: Edelholz an der Werkbank, Eisen, Walkürenpfeife und Flammenmetall an der Schmiede): Linksklick schickt alle Tiere an deinen Leinen hin, Rechtsklick lässt alle angreifen. Bessere Pfeifen verkürzen die Befehlspause (bis −50 %), nach jedem Pfiff ist die Pfeife 5 s gesperrt, jeder Pfiff gibt den gehorchenden Tieren 5 s mehr Tempo (bis +25 %) und ihre Leinen nehmen so lange keinen Schaden; EpicLoot-Verzauberungen der Pfeife wirken dann mit.", null);
            WhistlesEnabled.SettingChanged += (_, _) => Whistles.ApplyRecipes();

            // Ranks load once here, and again whenever AnimalRules changes.
            Ranks.Reload();
            AddLocalization();
            // Item creation waits for the vanilla prefabs, because each leash is cloned from its
            // material's prefab.
            PrefabManager.OnVanillaPrefabsAvailable += CreateItems;
            PrefabManager.OnPrefabsRegistered += Young.AddTameable;
            PrefabManager.OnPrefabsRegistered += Ranks.LogTameable;
            // The loot goes in once all mods' prefabs are there: whistles and the bear saddles too.
            PrefabManager.OnPrefabsRegistered += LeashMagic.RegisterLoot;
            // LeashMagic's Harmony setup runs immediately, while its loot registration waits for
            // OnPrefabsRegistered above.
            LeashMagic.Init(harmony);
            LeashTooltipEditor.Register();
        }

        /// <summary>Tickt jeden Teilbereich einzeln; ein Fehler wird je Teilbereich einmal gewarnt, die übrigen laufen weiter.</summary>
        internal static void Update()
        {
            // On a headless instance none of the ticks below run.
            if (Gc.IsHeadless) { return; }
            // Each part runs in its own Guard, so an exception in one still lets the rest run this
            // frame. The cleanups come last, after every tick.
            Guard("Leinenlänge", Control.TickWheel);
            Guard("Leinen", Links.Tick);
            Guard("Tierpflege", Care.Tick);
            Guard("Countdown", Countdown.Tick);
            Guard("Trugbilder", Illusions.Tick);
            Guard("Verzauberungen", Bonds.Tick);
            Guard("Sondereffekte", LeashUniqueEffects.Tick);
            Guard("Anzeigen", Bonds.TickVisuals);
            Guard("Ohnmacht", Bonds.TickFaint);
            Guard("Seile", Rope.Tick);
            Guard("Menü", LeashMenu.Update);
            Guard("Leinenleiste", LeashBar.Tick);
            Guard("Aufräumen", Bonds.Cleanup);
            Guard("Verhalten", Behaviour.Cleanup);
        }

        /// <summary>
        /// Holds the names of parts that have already thrown. The set is never cleared.
        /// </summary>
        private static readonly HashSet<string> ReportedErrors = new HashSet<string>();
        private static void Guard(string part, System.Action action)
        {
            // Only the first exception of each part is logged, with its full text. Later
            // exceptions from that part are swallowed without a message.
            try { action(); } catch (Exception e) { if (ReportedErrors.Add(part)) { Log.LogWarning($"Tierleinen ({part}): {e}"); } }
        }

        /// <summary>
        /// The quality interpolations divide by MaxQuality − 1, so MaxQuality must stay above 1.
        /// </summary>
        internal const int MaxQuality = 4, MaxWorkbenchLevel = 5;
        /// <summary>
        /// Example with the default step of 30: DeerHide gets 1 × 30 = 30, AskHide 19/3 × 30 = 190,
        /// MooseHide 8 × 30 = 240. The Math.Max keeps the step at 1 or more.
        /// </summary>
        internal static int MaxDurability(Tier tier) => Mathf.RoundToInt(tier.Durability * Math.Max(1, DurabilityStep.Value));
        /// <summary>
        /// Each quality level adds half the base durability, so DeerHide at step 30 gains 15 per
        /// level.
        /// </summary>
        internal static float DurabilityPerQuality(Tier tier) => MaxDurability(tier) * 0.5f;
        /// <summary>
        /// Uses integer halving, rounded up: Amount 5 gives 3 per upgrade, 4 gives 2, 3 gives 2,
        /// and the result is never below 1.
        /// </summary>
        internal static int MaterialPerQuality(Tier tier) => Math.Max(1, (tier.Amount + 1) / 2);

        /// <summary>
        /// Keyed by the shared item name that CreateItems assigns. Only tiers that were registered
        /// successfully are in it.
        /// </summary>
        private static readonly Dictionary<string, Tier> ByItemName = new Dictionary<string, Tier>();

        internal static bool IsLeash(ItemDrop.ItemData item, out Tier tier)
        {
            // On a false result, tier is null despite its non-nullable type, so callers must check
            // the return value first.
            tier = null!;
            // A null item or null shared data returns false instead of throwing.
            return item?.m_shared != null && ByItemName.TryGetValue(item.m_shared.m_name, out tier);
        }

        internal static Tier? TierAt(int level)
        {
            // A retired level is remapped before the search, so level 9 resolves to the level 10
            // MooseHide tier.
            if (RetiredLevels.TryGetValue(level, out int moved)) { level = moved; }
            // Can return a tier whose item was never created (Prefab still null). An unknown level
            // returns null.
            foreach (Tier tier in Tiers) { if (tier.Level == level) { return tier; } }
            return null;
        }

        internal static Player? FindPlayer(long playerId)
        {
            // An id of 0 returns null without searching.
            if (playerId == 0) { return null; }
            // Scans every player linearly and skips null entries.
            foreach (Player player in Player.GetAllPlayers()) { if (player != null && player.GetPlayerID() == playerId) { return player; } }
            return null;
        }

        private static void AddLocalization()
        {
            // Registers each key in every language GcLoc provides, including LeashMagic's keys, in
            // one localization.
            var loc = LocalizationManager.Instance.GetLocalization();
            foreach (string key in new[] { "gc_leash_item", "gc_leash_desc", "gc_leash_knot", "gc_leash_knot_desc", "gc_whistle_item", "gc_whistle_desc", "gc_whistle_valkyrie" }.Concat(LeashMagic.LocalizationKeys()))
            {
                foreach (KeyValuePair<string, string> language in GcLoc.AllLanguages(key)) { loc.AddTranslation(language.Key, key, language.Value); }
            }
        }

        private static void CreateItems()
        {
            // Unsubscribes itself first, so a later raise of the event cannot create the items
            // twice.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateItems;
            // If the knot piece fails, the failure is only logged and the leashes are still built;
            // tying is then off.
            try { Posts.CreateKnotPrefab(); } catch (Exception e) { Log.LogWarning("Tierleinen: Knoten-Bauteil nicht erstellt, Anbinden ist aus: " + e.Message); }
            int created = 0;
            foreach (Tier tier in Tiers)
            {
                // A tier whose material prefab is missing is skipped: it keeps no Prefab and gets
                // no ByItemName entry.
                var material = PrefabManager.Instance.GetPrefab(tier.Material)?.GetComponent<ItemDrop>();
                if (material == null) { Log.LogInfo($"Leine Stufe {tier.Rank}: Material {tier.Material} gibt es im Spiel nicht, Stufe entfällt."); continue; }
                // A tier that names a bar also needs that bar's prefab, or it is skipped as well.
                if (tier.Bar.Length > 0 && PrefabManager.Instance.GetPrefab(tier.Bar) == null) { Log.LogInfo($"Leine Stufe {tier.Rank}: Barren {tier.Bar} gibt es im Spiel nicht, Stufe entfällt."); continue; }
                // This name is also the ByItemName key, so the name assigned below and the key
                // must match.
                string itemName = "$gc_leash_item (" + material.m_itemData.m_shared.m_name + ")";
                // Jotunn requirement: Amount to craft, MaterialPerQuality per upgrade, recovered
                // when the item is dismantled. DeerHide costs 5 to craft and 3 per upgrade.
                var requirements = new List<RequirementConfig> { new RequirementConfig(tier.Material, tier.Amount, MaterialPerQuality(tier), true) };
                // The bar costs BarAmount to craft and 1 per upgrade.
                if (tier.Bar.Length > 0) { requirements.Add(new RequirementConfig(tier.Bar, tier.BarAmount, 1, true)); }
                // Both crafting and repair happen at the workbench, at the tier's Station level.
                var config = new ItemConfig { Name = itemName, Description = "$gc_leash_desc", CraftingStation = CraftingStations.Workbench, RepairStation = CraftingStations.Workbench, MinStationLevel = tier.Station, Weight = 0.5f, Icons = new[] { LeashIcon.Create(tier.Color) }, Requirements = requirements.ToArray() };
                config.StackSize = 1;
                // Jotunn clones the material's prefab, so its shared data starts as the hide's
                // data and is overwritten below.
                var item = new CustomItem(tier.PrefabName, tier.Material, config);
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Overwrites the cloned name so it matches the ByItemName key.
                shared.m_name = itemName;
                // The new icon is used only when RopeLook returns one. If it throws, the item
                // keeps the cloned look.
                try { Sprite? chest = RopeLook.DressLeash(item.ItemDrop.gameObject, tier); if (chest != null) { shared.m_icons = new[] { chest }; } } catch (Exception e) { Log.LogWarning($"Leine Stufe {tier.Rank}: Seilrolle nicht angelegt, es bleibt das alte Aussehen: {e.Message}"); }
                Control.MakeHandItem(item.ItemDrop.gameObject, shared, tier);
                // These assignments come after MakeHandItem, so they are the final values on the
                // shared data.
                shared.m_maxStackSize = 1;
                shared.m_useDurability = true;
                shared.m_canBeReparied = true;
                shared.m_maxQuality = MaxQuality;
                shared.m_durabilityPerLevel = DurabilityPerQuality(tier);
                shared.m_maxDurability = MaxDurability(tier);
                shared.m_teleportable = true;
                shared.m_value = 0;
                // The prefab's own item starts at full durability for its quality.
                item.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
                // A failed registration leaves the tier without Prefab, Item or a ByItemName
                // entry, so IsLeash will not recognize that leash.
                if (!ItemManager.Instance.AddItem(item)) { Log.LogWarning($"Leine Stufe {tier.Rank} ({tier.PrefabName}) konnte nicht registriert werden."); continue; }
                tier.Prefab = item.ItemDrop;
                tier.Item = item;
                ByItemName[itemName] = tier;
                created++;
            }
            // New recipes take on the current Enabled value right away.
            ApplyRecipes();
            Log.LogInfo($"Tierleinen: {created} Stufen erstellt (Haltbarkeit {DurabilityStep.Value} pro Stufe).");
            // Whistles are built only after the leashes; a failure there is logged and the leashes
            // remain.
            try { Whistles.CreateItems(); } catch (Exception e) { Log.LogWarning($"Tierpfeifen nicht erstellt: {e}"); }
        }

        private static void ApplyRecipes()
        {
            // Tiers that were never created have no recipe and are skipped.
            foreach (Tier tier in Tiers) { if (tier.Item?.Recipe?.Recipe != null) { tier.Item.Recipe.Recipe.m_enabled = On; } }
        }

        private static void ApplyDurability()
        {
            foreach (Tier tier in Tiers)
            {
                // Skips tiers that were never created.
                if (tier.Prefab == null) { continue; }
                ItemDrop.ItemData.SharedData shared = tier.Prefab.m_itemData.m_shared;
                shared.m_maxDurability = MaxDurability(tier);
                shared.m_durabilityPerLevel = DurabilityPerQuality(tier);
                // Resets the prefab's own item to the new maximum.
                tier.Prefab.m_itemData.m_durability = shared.m_maxDurability;
            }
            // Only the local player's inventory and leash bar are updated. Leashes in chests, on
            // the ground or with other players are not touched here.
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            Inventory? bar = LeashBar.Of(player);
            if (bar != null) { items.AddRange(bar.GetAllItems()); }
            foreach (ItemDrop.ItemData item in items)
            {
                // Durability is only lowered to the new maximum, which depends on the updated
                // shared values and the item's quality. A higher maximum does not refill an item.
                if (IsLeash(item, out Tier tier) && item.m_durability > item.GetMaxDurability()) { item.m_durability = item.GetMaxDurability(); }
            }
        }
    }
}
