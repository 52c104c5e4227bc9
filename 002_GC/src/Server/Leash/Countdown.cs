/*
 * Maintains floating chat texts above creatures and eggs within 20 units of the local player,
 * refreshed at most every half second from Tick. Untamed creatures get a taming estimate; tamed
 * ones first get a level-up notice for a few seconds after a level-up stamp, otherwise a growth or
 * pregnancy timer; single eggs get a hatch timer. Each pass records what it showed in Seen, then
 * clears texts and taming samples for objects not seen this pass. Shown, Samples and Celebrated
 * persist between ticks and are wiped when there is no local player, chat or network.
 */
using System.Collections.Generic;
using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash;

// Schwebende Countdowns über Tieren und Eiern in der Nähe: Zähmung, Wachstum, Trächtigkeit, Brüten und Stufenaufstieg.
internal static class Countdown
{
    /// <summary>
    /// Last observed remaining taming time and the time it last changed; the gap since that change
    /// lets the estimate count down between server updates.
    /// </summary>
    private struct Sample
    {
        public float Remaining, Since;
    }

    private const float ShowRange = 20f;
    private const float Step = 3f;
    private static readonly Dictionary<Tameable, Sample> Samples = new();
    private static readonly HashSet<GameObject> Shown = new(), Seen = new();
    private static readonly List<GameObject> Stale = new();
    private static readonly List<Tameable> Forget = new();
    private static readonly List<Player> InRange = new();
    private static float next;
    private static bool reported;

    // Zuletzt gefeierter Aufstiegs-Stempel je Tier.
    private static readonly Dictionary<ZDOID, long> Celebrated = new();

    private static EffectList levelUpLocal;

    internal static void Tick()
    {
        if (Time.time < next)
        {
            return;
        }
        // Throttles the whole scan to twice per second regardless of frame rate.
        next = Time.time + 0.5f;
        var local = Player.m_localPlayer;
        var chat = Chat.instance;
        // Without a player, chat or network, every shown text is removed and samples are dropped,
        // so nothing lingers after leaving a world.
        if (local == null || chat == null || ZNet.instance == null)
        {
            if (chat != null)
            {
                foreach (var go in Shown)
                {
                    if (go != null)
                    {
                        chat.ClearNpcText(go);
                    }
                }
            }
            Shown.Clear();
            Samples.Clear();
            return;
        }
        Seen.Clear();
        foreach (var chara in Character.GetAllCharacters())
        {
            // Distances compare squared magnitude against 400, i.e. 20 units, without a square
            // root.
            if (chara == null || chara.IsPlayer() || chara.IsDead() || (chara.transform.position - local.transform.position).sqrMagnitude > 400)
            {
                continue;
            }
            try
            {
                // For tamed animals a fresh level-up takes precedence and Breeding is only asked
                // when LevelUp returns null.
                var text = chara.IsTamed() ? LevelUp(local, chara) ?? Breeding(chara) : Taming(chara);
                if (text != null)
                {
                    Show(chat, chara.gameObject, chara.GetTopPoint().y - chara.transform.position.y + 0.4f, text);
                }
            }
            catch (System.Exception e)
            {
                Report(e);
            }
        }
        foreach (var item in ItemDrop.s_instances)
        {
            if (item == null || (item.transform.position - local.transform.position).sqrMagnitude > 400)
            {
                continue;
            }
            try
            {
                var text = Hatching(item);
                if (text != null)
                {
                    Show(chat, item.gameObject, 0.6f, text);
                }
            }
            catch (System.Exception e)
            {
                Report(e);
            }
        }
        Stale.Clear();
        foreach (var go in Shown)
        {
            if (!Seen.Contains(go))
            {
                Stale.Add(go);
            }
        }
        // Removal happens in a second loop because Shown cannot be modified while it is being
        // enumerated.
        foreach (var go in Stale)
        {
            Shown.Remove(go);
            if (go != null)
            {
                chat.ClearNpcText(go);
            }
        }
        Forget.Clear();
        foreach (var pair in Samples)
        {
            if (pair.Key == null || !Seen.Contains(pair.Key.gameObject))
            {
                Forget.Add(pair.Key);
            }
        }
        foreach (var key in Forget)
        {
            Samples.Remove(key);
        }
    }

    // Zähmung: verbleibende Zeit, hochgerechnet mit der aktuellen Zähmgeschwindigkeit; Hunger oder Angst halten den Zähler an.
    private static string Taming(Character animal)
    {
        var tame = animal.GetComponent<Tameable>();
        var path = SpeciesLink.Taming(animal);
        if (path == GcTaming.Impossible)
        {
            return null;
        }
        var baseAI = tame != null && tame.m_monsterAI != null
            ? tame.m_monsterAI
            : path == GcTaming.OneHit ? animal.GetBaseAI() : null;
        if (tame == null || tame.m_nview == null || !tame.m_nview.IsValid() || baseAI == null)
        {
            return null;
        }
        var remaining = tame.GetRemainingTime();
        var hungry = tame.IsHungry();
        // A hungry animal whose timer has not moved from the full taming time shows nothing, so
        // untouched wild animals stay unlabeled.
        if (hungry && remaining >= tame.m_tamingTime - 0.01f)
        {
            return null;
        }
        var now = Time.time;
        // A new sample starts whenever the remaining time changes by more than 0.001, which resets
        // the local countdown.
        if (!Samples.TryGetValue(tame, out var sample) || Mathf.Abs(sample.Remaining - remaining) > 0.001f)
        {
            sample = new Sample { Remaining = remaining, Since = now };
            Samples[tame] = sample;
        }
        var alerted = baseAI.IsAlerted();
        var speed = Speed(tame, animal.transform.position);
        var eta = remaining / speed;
        if (!hungry && !alerted)
        {
            // The time passed since the last change is subtracted, capped at Step (3 s), and only
            // while taming is progressing; for example, 60 s remaining at speed 2 after 1.2 s
            // gives 28.8, shown as 00:00:29.
            eta -= Mathf.Min(now - sample.Since, Step);
        }
        // Progress is 1 minus the remaining fraction, e.g. 450 of 1800 remaining gives 75%; the
        // Max(1) guards a taming time below 1.
        var percent = (int)((1f - Mathf.Clamp01(remaining / Mathf.Max(1f, tame.m_tamingTime))) * 100f);
        var text = GcLoc.Get("gcs_tame_in", Clock(eta)) + " · " + percent + "%";
        if (hungry || alerted)
        {
            text += " (" + Localization.instance.Localize(alerted ? "$hud_tamefrightened" : "$hud_tamehungry") + ")";
        }
        return text;
    }

    // Frisch aufgestiegenes Tier: Stufe anzeigen und den Aufstieg einmal je Stempel feiern.
    private static string LevelUp(Player local, Character animal)
    {
        var view = animal.m_nview;
        if (view == null || !view.IsValid())
        {
            return null;
        }
        var zdo = view.GetZDO();
        var stamp = zdo.GetLong(AnimalExperience.LevelUpHash);
        if (stamp == 0)
        {
            return null;
        }
        // The stamp is read as DateTime ticks and compared with network time; only stamps from 2 s
        // ahead to 4 s behind show a notice.
        var age = (ZNet.instance.GetTime() - new System.DateTime(stamp)).TotalSeconds;
        if (age < -2 || age > 4)
        {
            return null;
        }
        // The effect plays once per stamp and object; the map is emptied past 500 entries to bound
        // its size, at worst replaying an effect.
        if (!Celebrated.TryGetValue(zdo.m_uid, out var seen) || seen != stamp)
        {
            if (Celebrated.Count > 500)
            {
                Celebrated.Clear();
            }
            Celebrated[zdo.m_uid] = stamp;
            PlayLevelUp(local, animal);
        }
        return GcLoc.Get("gcs_levelup", Mathf.FloorToInt(zdo.GetFloat(Care.LevelHash)));
    }

    private static void PlayLevelUp(Player local, Character animal)
    {
        // The filtered list is built on first use and cached, so later level-ups reuse the same
        // effect list.
        if (levelUpLocal == null)
        {
            var sparks = new List<EffectList.EffectData>();
            foreach (var d in local.m_skillLevelupEffects.m_effectPrefabs)
            {
                if (d is not null && d.m_prefab != null && d.m_prefab.GetComponent<ZNetView>() == null) // nur lokale Effekte ohne ZNetView
                {
                    sparks.Add(d);
                }
            }
            levelUpLocal = new EffectList { m_effectPrefabs = sparks.ToArray() };
        }
        levelUpLocal.Create(animal.GetTopPoint(), Quaternion.identity, animal.transform);
    }

    // Wachstum bis erwachsen oder Trächtigkeit bis zur Geburt bzw. zum Ei.
    private static string Breeding(Character animal)
    {
        var view = animal.m_nview;
        if (view == null || !view.IsValid() || Illusions.IsIllusion(animal))
        {
            return null;
        }
        var zdo = view.GetZDO();
        var now = ZNet.instance.GetTime();
        var growup = animal.GetComponent<Growup>();
        if (growup != null)
        {
            var start = zdo.GetLong(ZDOVars.s_spawnTime);
            if (start == 0)
            {
                return null;
            }
            // Remaining growth is the grow time minus the seconds since the spawn time tick stamp;
            // negative values show as 00:00:00.
            return GcLoc.Get("gcs_grown_in", Clock(growup.m_growTime - (float)(now - new System.DateTime(start)).TotalSeconds));
        }
        var procreation = animal.GetComponent<Procreation>();
        var pregnant = procreation != null ? zdo.GetLong(ZDOVars.s_pregnant) : 0;
        if (procreation == null || pregnant == 0)
        {
            return null;
        }
        var left = procreation.m_pregnancyDuration - (float)(now - new System.DateTime(pregnant)).TotalSeconds;
        // Offspring that is an item is reported as an egg, anything else as a birth.
        return GcLoc.Get(procreation.m_offspring != null && procreation.m_offspring.GetComponent<ItemDrop>() != null ? "gcs_egg_in" : "gcs_birth_in", Clock(left));
    }

    // Brüten bis zum Schlüpfen; nur einzelne Eier.
    private static string Hatching(ItemDrop item)
    {
        var grow = item.GetComponent<EggGrow>();
        // Stacks of more than one egg are skipped.
        if (grow == null || item.m_nview == null || !item.m_nview.IsValid() || item.m_itemData.m_stack > 1)
        {
            return null;
        }
        var start = item.m_nview.GetZDO().GetFloat(ZDOVars.s_growStart);
        if (start <= 0)
        {
            return null;
        }
        // Unlike the tick stamps above, the grow start is stored in seconds and compared with
        // network time in seconds.
        return GcLoc.Get("gcs_hatch_in", Clock(start + grow.m_growTime - (float)ZNet.instance.GetTimeSeconds()));
    }

    private static float Speed(Tameable tame, Vector3 position)
    {
        // Care gives 2% per nearby level, then bond, food and each boosted player in taming range
        // multiply in; two boosted players apply the boost twice.
        var speed = Care.Enabled.Value ? 1f + 2f * Care.NearbyLevel(position) / 100f : 1f;
        speed *= BondTamingPatch.Factor(position);
        speed *= SpeciesLink.FoodTaming(tame);
        InRange.Clear();
        Player.GetPlayersInRange(position, tame.m_tamingSpeedMultiplierRange, InRange);
        foreach (var p in InRange)
        {
            if (p.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost))
            {
                speed *= tame.m_tamingBoostMultiplier;
            }
        }
        // The 0.01 floor keeps the division in Taming finite.
        return Mathf.Max(0.01f, speed);
    }

    private static void Report(System.Exception e)
    {
        // Only the first exception per session is logged; later ones are swallowed so a broken
        // object cannot flood the log every half second.
        if (!reported)
        {
            reported = true;
            Plugin.Log.LogWarning("Countdown: " + e);
        }
    }

    private static void Show(Chat chat, GameObject go, float height, string text)
    {
        Seen.Add(go);
        Shown.Add(go);
        var npc = chat.FindNpcText(go);
        if (npc == null)
        {
            // An existing text is updated only when its content changed, avoiding a rebuild every
            // tick.
            chat.SetNpcText(go, Vector3.up * height, 30f, 0f, "", text, false);
        }
        else if (npc.m_text != text)
        {
            npc.m_text = text;
            npc.UpdateText();
        }
    }

    // Format HH:MM:SS.
    private static string Clock(float seconds)
    {
        // Rounds up and clamps at 0; for example, 3725.2 s becomes 3726 s and reads 01:02:06.
        int t = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return (t / 3600).ToString("00") + ":" + (t / 60 % 60).ToString("00") + ":" + (t % 60).ToString("00");
    }
}
