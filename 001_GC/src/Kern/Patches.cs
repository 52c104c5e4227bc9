using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Kern
{
    // Grabstein eines anderen Besitzers: zuerst die Öffnung anfragen; eingesammelt wird erst,
    // wenn der Besitz tatsächlich lokal angekommen ist (siehe GraveTakeAllWait).
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
    internal static class GraveTakeAllPatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Nur der reguläre Benutzen-Klick des lokalen Spielers; alles andere lässt Valheim unangetastet.
            if (hold || character == null || character != Player.m_localPlayer)
                return true;
            var grave = __instance.m_container;
            var nv = grave != null ? grave.m_nview : null;
            if (grave == null || nv == null || !nv.IsValid() || grave.GetInventory() == null
                || grave.GetInventory().NrOfItems() == 0)
                return true;
            // Es läuft bereits ein Übergabe-Warten (zweiter Klick) → Originaldialog nicht öffnen
            if (grave.GetComponent<GraveTakeAllWait>() != null)
            {
                // A repeated click while waiting is reported as handled, so no second request is
                // sent.
                __result = true;
                return false;
            }
            // Besitz bereits lokal → Originalverhalten.
            if (nv.IsOwner())
                return true;
            // A take-all is only attempted when the tombstone check passes and everything fits.
            // Otherwise the normal dialog handles it.
            if (!__instance.IsOwner() || !__instance.EasyFitInInventory((Player)character))
                return true;
            grave.gameObject.AddComponent<GraveTakeAllWait>().Begin(grave);
            nv.InvokeRPC("RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
    internal static class GraveOpenResponsePatch
    {
        // Nur unser eigenes Warten abfangen: eine verweigerte Öffnung beendet das Warten.
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Container __instance, bool granted)
        {
            var wait = __instance.GetComponent<GraveTakeAllWait>();
            if (wait == null)
                return true;
            if (!granted)
            {
                // A refusal ends our wait and lets the original handler run, so the player sees
                // the normal refusal.
                UnityEngine.Object.Destroy(wait);
                return true;
            }
            wait.Granted();
            // Skipping the original on a grant keeps the container window from opening. Update
            // collects the contents instead.
            return false;
        }
    }

    // Übergabe-Warten: sammelt ein, sobald die Öffnung gewährt und der Besitz lokal ist,
    // sonst endet es nach dem Timeout ohne etwas zu nehmen.
    internal sealed class GraveTakeAllWait : MonoBehaviour
    {
        private const float Timeout = 3f;

        private Container container;
        private float since;
        private bool granted;

        internal void Begin(Container grave)
        {
            container = grave;
            since = Time.time;
        }

        internal void Granted()
        {
            granted = true;
            // Restarting the clock gives the ownership transfer its own three seconds after the
            // grant, instead of what remains of the request wait.
            since = Time.time; // Timeout zählt ab der gewährten Öffnung
        }

        private void Update()
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()
                || Player.m_localPlayer == null)
            {
                Destroy(this);
                return;
            }
            var local = container.m_nview.IsOwner();
            if (!granted || !local)
            {
                // Before the grant the three seconds count from the request. After it they count
                // from the grant. A grant without local ownership also ends here.
                if (Time.time - since > Timeout)
                {
                    KernPlugin.Log.LogInfo("Grabstein: Übergabe kam nicht an, nichts genommen (erneut benutzen).");
                    Destroy(this);
                }
                return;
            }
            // Besitz angekommen: Inhalt neu laden und einsammeln.
            Destroy(this);
            container.Load();
            // Sender 0 with granted true runs the same take-all path as a granted response, now on
            // this client as owner.
            container.RPC_TakeAllResponse(0L, true);
            KernPlugin.Log.LogInfo("Grabstein: nach sicherer Übergabe eingesammelt (vorher gehörte er einem anderen Spiel).");
        }
    }

    // Beim Sprachwechsel gehen Texte verloren, die andere Mods eingetragen haben;
    // fehlende Einträge werden danach wiederhergestellt.
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetLanguage))]
    internal static class LanguageKeepPatch
    {
        private static void Prefix(Localization __instance, out Dictionary<string, string> __state)
        {
            // The snapshot must be a copy, because SetLanguage rebuilds the live dictionary.
            __state = __instance.m_translations != null
                ? new Dictionary<string, string>(__instance.m_translations)
                : null;
        }

        private static void Postfix(Localization __instance, Dictionary<string, string> __state)
        {
            if (__state == null || __instance.m_translations == null)
                return;
            int restored = 0;
            foreach (var e in __state)
            {
                // Only keys missing after the switch are restored, so the new language's own texts
                // win.
                if (!__instance.m_translations.ContainsKey(e.Key))
                {
                    __instance.m_translations[e.Key] = e.Value;
                    restored++;
                }
            }
            if (restored > 0)
            {
                // Cached lookups may still hold results from before the restore.
                __instance.m_cache.EvictAll();
                KernPlugin.Log.LogInfo($"Sprachwechsel: {restored} Texte anderer Mods wiederhergestellt.");
            }
        }
    }
}
