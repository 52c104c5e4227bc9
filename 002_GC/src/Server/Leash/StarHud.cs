/*
 * Extends the enemy health bar's star display past two stars. After each EnemyHud.UpdateHuds,
 * every visible hud is checked. Creatures with more than five stars get the count written into
 * their name. For three or more stars, a row named GC_Stars plus the count is shown and any other
 * such row is hidden. A missing row is built once by cloning the level_3 element and is found
 * again by name in later frames.
 */
using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Server.Leash
{
    /// <summary>Zeigt im Gegnerbalken mehr als zwei Sterne an.</summary>
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class StarHudPatch
    {
        private static void Postfix(EnemyHud __instance)
        {
            StarHud.Update(__instance);
        }
    }

    /// <summary>Sternreihen ab drei Sternen als Kopie von Valheims „level_3“, ab sechs
    /// Sternen die Zahl im Namen.</summary>
    internal static class StarHud
    {
        private const string Prefix = "GC_Stars";
        private static bool reported;

        internal static void Update(EnemyHud hud)
        {
            foreach (var pair in hud.m_huds)
            {
                var data = pair.Value;
                var creature = pair.Key;
                if (data == null || data.m_gui == null || !data.m_gui.activeSelf || creature == null)
                {
                    continue;
                }
                // Level 1 shows no stars, so level 4 gives three.
                var stars = creature.GetLevel() - 1;
                // From six stars on (level 7), the name carries the number; players are left out.
                if (stars > 5 && data.m_name != null && !creature.IsPlayer())
                {
                    data.m_name.text = GcLoc.Get("gcs_boss_stars",
                        Localization.instance.Localize(creature.GetHoverName()), stars.ToString());
                }
                if (data.m_level3 == null)
                {
                    continue;
                }
                // Nur die Reihe mit der passenden Sternzahl bleibt sichtbar.
                var shown = stars >= 3 ? Prefix + stars : "";
                Transform? row = null;
                foreach (Transform child in data.m_gui.transform)
                {
                    if (!child.name.StartsWith(Prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var wanted = child.name == shown;
                    if (child.gameObject.activeSelf != wanted)
                    {
                        child.gameObject.SetActive(wanted);
                    }
                    if (wanted)
                    {
                        row = child;
                    }
                }
                // A row is built only when no matching one exists, so each count is cloned once
                // per hud.
                if (stars >= 3 && row == null)
                {
                    Build(data, stars);
                }
            }
        }

        /// <summary>Kopiert Valheims „level_3“, ergänzt Sternbilder im gleichen Abstand und
        /// zentriert die Reihe auf die Vorlage.</summary>
        private static void Build(EnemyHud.HudData data, int stars)
        {
            var original = data.m_level3;
            var copy = UnityEngine.Object.Instantiate(original.gameObject, original.parent, false);
            copy.name = Prefix + stars;
            var images = new List<RectTransform>();
            foreach (Transform child in copy.transform)
            {
                if (child.GetComponent<Image>() != null)
                {
                    images.Add((RectTransform)child);
                }
            }
            // With fewer than two star images there is no spacing to copy. The copy is shown
            // unchanged, and the warning is logged once per session.
            if (images.Count < 2)
            {
                if (!reported)
                {
                    reported = true;
                    ServerMod.Log.LogWarning($"Tierarten: Valheims „level_3“ hat {images.Count} Sternbilder, mehr als zwei Sterne zeigt der Lebensbalken dann wie zwei.");
                }
                copy.SetActive(true);
                return;
            }
            var first = images[0].anchoredPosition;
            // Spacing between stars, taken from the first two images of the template.
            var step = images[1].anchoredPosition - first;
            var last = images[images.Count - 1];
            // The new images continue that spacing: with two template images and 4 stars, extras
            // go to first + 2·step and first + 3·step.
            for (var i = images.Count; i < stars; i++)
            {
                var extra = UnityEngine.Object.Instantiate(last.gameObject, last.parent, false);
                ((RectTransform)extra.transform).anchoredPosition = first + step * i;
            }
            ((RectTransform)copy.transform).anchoredPosition = original.anchoredPosition - step * ((stars - images.Count) / 2f);
            copy.SetActive(true);
        }
    }
}
