/*
 * Turns incinerated items into refunds when a coil chain leads to the incinerator, working one
 * coroutine step at a time. Begin opens a Run, and Strike weakens the incinerator's lightning and
 * marks that run. BeforeDestroy values the container's items as fractional material and sacrifice
 * amounts before RemoveAll empties it, and End floors, delivers and reports them. The static
 * current field is the only link between these calls, so they must all happen inside one step.
 * Three RPCs are registered per incinerator, carrying the owner's crafting skill, the result
 * message and the bolt positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GC.Mods.Blitzspule
{
    // Recycling eines Vernichters
    //
    // Führt eine Spulen-Kette zum Vernichter, werden vor dem Leeren des Puffers die
    // Rezept-Materialien der Gegenstände mit der Quote der Kettenstufe gutgeschrieben.
    // Mit EpicLoot kommen für verzauberte Gegenstände deren Opfer-Produkte hinzu, mit
    // einer Quote, die je Gegenstand zwischen Mindest- und Höchstsatz gelost wird.
    internal static class Recycling
    {
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";

        /// <summary>
        /// These names are registered on each incinerator's ZNetView in Register, and sender and
        /// receiver must use the same strings.
        /// </summary>
        private const string RpcSkill = "GC_Blitzspule_Skill";
        private const string RpcInfo = "GC_Blitzspule_Info";
        private const string RpcBolts = "GC_Blitzspule_Bolts";

        // Höchstzahl der mitgesendeten Einschlagstellen.
        private const int MaxBolts = 8;

        /// <summary>
        /// Only checks that the plugin is loaded. FindEpicLoot also needs its API type and
        /// sacrifice method.
        /// </summary>
        internal static bool EpicLootLoaded
        {
            get { return Chainloader.PluginInfos.ContainsKey(EpicLootGuid); }
        }

        // registrierte Vernichter
        internal static readonly List<Incinerator> Incinerators = new List<Incinerator>();

        // gemeldeter Handwerks-Wert je Absender
        private static readonly Dictionary<long, float> SkillByPeer = new Dictionary<long, float>();

        // laufender Schritt der Vernichter-Coroutine
        private static Run current;
        /// <summary>
        /// Resolved from the first enumerator type Begin sees and reused afterwards. Either stays
        /// null if the field is absent.
        /// </summary>
        private static FieldInfo iteratorThis;
        private static FieldInfo iteratorUid;

        /// <summary>
        /// State of one coroutine step. Materials and Epic stay null until BeforeDestroy has valued
        /// the container in this step, and Strike sets Struck at most once.
        /// </summary>
        private sealed class Run
        {
            internal Incinerator Incinerator;
            internal long Uid;
            internal List<Coil> Chain;
            internal bool Struck;
            internal Dictionary<GameObject, float> Materials;
            internal Dictionary<GameObject, float> Epic;
            internal int Percent;
        }

        /// <summary>
        /// Captures each "Item": name, "Amount": integer pair from the sacrifice JSON, allowing
        /// whitespace around the colons and comma. Negative amounts match here but are rejected
        /// later.
        /// </summary>
        private static readonly Regex Product = new Regex(
            "\"Item\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"Amount\"\\s*:\\s*(-?\\d+)");

        /// <summary>
        /// epicSearched makes the reflection lookup run once. Each MethodInfo stays null when the
        /// plugin or that method is missing.
        /// </summary>
        private static bool epicSearched;
        private static MethodInfo epicProducts;
        private static MethodInfo epicIsMagic;
        private static MethodInfo epicIsEpicLoot;

        /// <summary>
        /// Objects without a valid ZDO are neither listed nor given RPC handlers.
        /// </summary>
        internal static void Register(Incinerator incinerator)
        {
            var view = incinerator.m_nview;
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            Incinerators.Add(incinerator);

            // Stores the skill under the sender's peer id, clamped to 0–100 with NaN read as 0. A
            // newer report from the same peer overwrites the older one.
            view.Register<float>(RpcSkill,
                (sender, skill) =>
                    SkillByPeer[sender] = float.IsNaN(skill) ? 0f : Mathf.Clamp(skill, 0f, 100f));

            view.Register<int, string>(RpcInfo, (sender, percent, list) => Plugin.Module.Guard(
                "Blitzspulen-Meldung",
                () =>
                {
                    // Nur vom Besitzer des Vernichters annehmen.
                    if (FromOwner(view, sender))
                    {
                        ShowInfo(percent, list);
                    }
                }));

            view.Register<ZPackage>(RpcBolts, (sender, package) => Plugin.Module.Guard(
                "Blitzspulen-Blitze",
                () =>
                {
                    // Einschlagstellen ebenfalls nur vom Besitzer des Vernichters annehmen.
                    if (FromOwner(view, sender))
                    {
                        PlayBolts(view.transform.position, package);
                    }
                }));
        }

        /// <summary>
        /// True only when the sender id equals the ZDO owner, so messages from any other peer are
        /// dropped.
        /// </summary>
        private static bool FromOwner(ZNetView view, long sender)
        {
            return view != null && view.IsValid() && view.GetZDO().GetOwner() == sender;
        }

        // Handwerks-Wert mitschicken, der Server kennt ihn nicht.
        internal static void SendSkill(Incinerator incinerator)
        {
            var view = incinerator.m_nview;
            var player = Player.m_localPlayer;
            // Needs the module switched on and a local player. The value is read back only in
            // BeforeDestroy, under the run's Uid.
            if (!Plugin.Module.On || view == null || !view.IsValid() || player == null)
            {
                return;
            }

            view.InvokeRPC(RpcSkill, player.GetSkillLevel(Skills.SkillType.Crafting));
        }

        internal static void Begin(object iterator)
        {
            // Clearing first means a step that doesn't qualify never sees a run left over from an
            // earlier step.
            current = null;
            if (!Plugin.Module.On)
            {
                return;
            }

            var type = iterator.GetType();
            iteratorThis ??= AccessTools.Field(type, "<>4__this");
            iteratorUid ??= AccessTools.Field(type, "uid");

            // The Unity null check also rejects an incinerator that has been destroyed.
            if (iteratorThis?.GetValue(iterator) is not Incinerator incinerator || incinerator == null)
            {
                return;
            }

            // Without a coil chain no run is opened, and the step behaves normally.
            var chain = Coils.Chain(incinerator.transform.position);
            if (chain.Count == 0)
            {
                return;
            }

            // Uid falls back to 0 when no uid field can be read. It keys both the skill lookup and
            // the targeted info RPC.
            current = new Run
            {
                Incinerator = incinerator,
                Uid = (iteratorUid?.GetValue(iterator) as long?) ?? 0L,
                Chain = chain
            };
        }

        // Schwächt den Blitz am Vernichter je nach Länge der Spulen-Kette ab.
        internal static void Strike(Aoe aoe)
        {
            if (!Plugin.Module.On)
            {
                return;
            }

            var incinerator = StruckIncinerator(aoe.transform.root);
            if (incinerator == null)
            {
                return;
            }

            var chain = Coils.Chain(incinerator.transform.position).Count;
            // Damage factor by chain length: 1 coil gives 1 - 1/3 ≈ 0.67, 2 coils ≈ 0.33, and 3 or
            // more give 0 or less, which disarms the strike below.
            var percent = 1f - chain / 3f;

            var run = current;
            // Logs once per run, and only when the strike happens during the step whose run
            // belongs to this incinerator. End sends bolt positions only when this flag is set.
            if (run != null && run.Incinerator == incinerator && !run.Struck)
            {
                run.Struck = true;
                Coils.Log.LogInfo(
                    $"Blitzspulen: Blitz am Vernichter mit Spulen-Kette bis {(chain == 0 ? "-" : Coils.Roman(chain))}, {Mathf.RoundToInt(percent * 100f)} % Schaden.");
            }

            // Chain 0 gives factor 1, so the strike is left unchanged.
            if (chain == 0)
            {
                return;
            }

            // The 0.01 threshold catches 0 from three coils, negative values from longer chains
            // and float rounding near zero.
            if (percent <= 0.01f)
            {
                Disarm(aoe);
                return;
            }

            // Damage, per-level damage, forces and launch range are all scaled by the same factor.
            aoe.m_damage.Modify(percent);
            aoe.m_damagePerLevel.Modify(percent);
            aoe.m_attackForce *= percent;
            aoe.m_knockBackForce *= percent;
            aoe.m_launchForceMinMax *= percent;
        }

        // Ein Blitz, der nicht am Vernichter einschlägt, bleibt unverändert.
        private static Incinerator StruckIncinerator(Transform root)
        {
            var position = root.position;
            // Destroyed incinerators are pruned from the list on each lookup.
            Incinerators.RemoveAll(i => i == null);

            foreach (var incinerator in Incinerators)
            {
                // A strike counts only if its root lies within 0.5 m (squared distance 0.25) and
                // has the same prefab name as the incinerator's lightning AOE.
                if (incinerator == null
                    || (incinerator.transform.position - position).sqrMagnitude > 0.25f)
                {
                    continue;
                }

                var lightningPrefab = incinerator.m_lightingAOEs;
                if (lightningPrefab != null && Utils.GetPrefabName(root.gameObject) == Utils.GetPrefabName(lightningPrefab))
                {
                    return incinerator;
                }
            }

            return null;
        }

        // Blitz vollständig entschärfen.
        private static void Disarm(Aoe aoe)
        {
            // Every hit path, damage value, force, status effect, chain chance and terrain spawn
            // is cleared, and then the component is disabled, so the Aoe has nothing left to
            // apply.
            aoe.m_hitCharacters = false;
            aoe.m_hitProps = false;
            aoe.m_hitTerrain = false;
            aoe.m_rayMask = 0;
            aoe.m_damage = default;
            aoe.m_damagePerLevel = default;
            aoe.m_damageSelf = 0f;
            aoe.m_attackForce = 0f;
            aoe.m_knockBackForce = 0f;
            aoe.m_launchCharacters = false;
            aoe.m_launchForceMinMax = Vector2.zero;
            aoe.m_statusEffect = aoe.m_statusEffectIfBoss = aoe.m_statusEffectIfPlayer = "";
            aoe.m_statusEffectHash = aoe.m_statusEffectIfBossHash = aoe.m_statusEffectIfPlayerHash = 0;
            aoe.m_chainStartChance = 0f;
            aoe.m_spawnOnHitTerrain = null;
            aoe.enabled = false;
        }

        // Wertet die Gegenstände aus, bevor der Puffer des Vernichters geleert wird.
        internal static void BeforeDestroy(Inventory inventory)
        {
            var run = current;
            // Acts only during a run, only once per run and only on the incinerator's own
            // container inventory. Any other RemoveAll passes through untouched.
            if (run == null || run.Materials != null
                || run.Incinerator.m_container == null
                || inventory != run.Incinerator.m_container.GetInventory())
            {
                return;
            }

            // Chain length picks one of three configured rates. For example, 2 coils use Rates[1],
            // and a rate of 150 clamps to 100, giving factor 1.
            var index = Mathf.Clamp(run.Chain.Count, 1, 3);
            var percent = Mathf.Clamp(Coils.Rates[index - 1].Value, 0f, 100f) / 100f;
            // Floored whole percentage, e.g. 37.9 gives 37. It is used for the log and the player
            // message.
            run.Percent = Mathf.FloorToInt(percent * 100f);
            run.Materials = new Dictionary<GameObject, float>();
            run.Epic = new Dictionary<GameObject, float>();

            // Recipe refunds stay on unless the NoCraftCost global key is set. Without a
            // ZoneSystem they are on.
            var craftCosts = ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            if (!craftCosts)
            {
                Coils.Log.LogInfo("Blitzspulen: Weltschlüssel NoCraftCost gesetzt, keine Rückgabe von Rezept-Materialien.");
            }

            var epic = FindEpicLoot();
            // The report is consumed here, so it serves one incineration at most. Without a report
            // the skill counts as 0.
            var skill = SkillByPeer.TryGetValue(run.Uid, out var reported) ? reported : 0f;
            SkillByPeer.Remove(run.Uid);
            // Die Stelle im Spielraum folgt der Spulenzahl oder dem Handwerks-Wert, je nachdem, was höher ist.
            var position = Mathf.Clamp01(Mathf.Max((index - 1) / 2f, skill / 100f));
            var epicMax = Mathf.Clamp(Coils.EpicMax.Value, 0f, 100f) / 100f;
            // epicMin is capped at epicMax so the random range below is never inverted.
            var epicMin = Mathf.Min(epicMax, Mathf.Clamp(Coils.EpicMin.Value, 0f, 100f) / 100f);

            // Jeder verzauberte Gegenstand je eigene Zufallszahl, sonst bekommen
            // mehrere gleichartige Gegenstände denselben Bruchteil.
            foreach (var item in inventory.GetAllItems())
            {
                if (craftCosts)
                {
                    AddRecipe(item, percent, run.Materials);
                }

                if (epic && IsEpicLootItem(item))
                {
                    // The lower bound moves from epicMin toward epicMax with position. With min
                    // 0.2, max 0.6 and position 0.8, each item draws a factor between 0.52 and
                    // 0.6.
                    AddEpic(item, UnityEngine.Random.Range(Mathf.Lerp(epicMin, epicMax, position), epicMax), run.Epic);
                }
            }
        }

        internal static void End()
        {
            // The run is taken out of current before any other work, so later steps start without
            // it even if something below fails.
            var run = current;
            current = null;
            if (run == null || run.Incinerator == null)
            {
                return;
            }

            var view = run.Incinerator.m_nview;

            // Only steps in which BeforeDestroy valued the container produce a refund.
            if (run.Materials != null && run.Epic != null)
            {
                var refund = new Dictionary<GameObject, int>();
                // Each source is floored separately before merging. For example, 2.7 from the
                // recipe and 0.6 from sacrifice for the same prefab give 2, not 3.
                Collect(run.Materials, refund);
                Collect(run.Epic, refund);
                Deliver(run.Incinerator, refund);

                Coils.Log.LogInfo(
                    $"Blitzspulen: Vernichter mit Spulen-Kette bis {Coils.Roman(Mathf.Clamp(run.Chain.Count, 1, 3))} ({run.Percent} %), zurück: "
                    + (refund.Count == 0
                        ? "nichts"
                        : string.Join(", ", refund.Select(r => $"{r.Key.name} ×{r.Value}"))));

                if (view != null && view.IsValid() && refund.Count > 0)
                {
                    var list = string.Join(", ", refund.Select(
                        r => $"{r.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_name} ×{r.Value}"));
                    // Sent only to the peer with run.Uid. The list holds item name tokens, which
                    // ShowInfo localizes on the receiving side.
                    view.InvokeRPC(run.Uid, RpcInfo, run.Percent, list);
                }
            }

            // Einschlagstellen nur senden, wenn der Blitz am Vernichter eingeschlagen ist.
            var bolts = run.Chain.Where(c => c != null).ToList();
            // The packet is the count followed by one position per coil, raised by CrownHeight.
            // PlayBolts reads it back in that order.
            if (run.Struck && bolts.Count > 0 && view != null && view.IsValid())
            {
                var package = new ZPackage();
                package.Write(bolts.Count);
                foreach (var coil in bolts)
                {
                    package.Write(coil.transform.position + Vector3.up * Coils.CrownHeight);
                }

                // Goes to every peer so that each one draws the bolts locally.
                view.InvokeRPC(ZNetView.Everybody, RpcBolts, package);
            }
        }

        internal static void Abort()
        {
            // Drops the run without delivering anything. It is used when a coroutine step throws.
            current = null;
        }

        // Rezept-Materialien anteilig gutschreiben, alle Stufen bis zur Qualität des Gegenstands.
        private static void AddRecipe(ItemDrop.ItemData item, float rate,
            Dictionary<GameObject, float> into)
        {
            var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            // Items without a recipe, recipes that accept any single ingredient, and a rate of
            // zero or less give nothing.
            if (recipe == null || recipe.m_resources == null || recipe.m_requireOnlyOneIngredient
                || rate <= 0f)
            {
                return;
            }

            // Number of crafts the stack stands for: 20 items from a recipe yielding 10 count as
            // 2. A recipe amount below 1 is treated as 1.
            var perCraft = (float)item.m_stack / Mathf.Max(1, recipe.m_amount);

            var baseQuality = recipe.m_item != null
                ? recipe.m_item.m_itemData.m_shared.m_maxQuality
                : item.m_shared.m_maxQuality;
            // Quality is kept between 1 and the recipe item's max quality, so the loop never sums
            // levels the item cannot have.
            var quality = Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, baseQuality));
            foreach (var resource in recipe.m_resources)
            {
                // Null entries, entries without an item and upgrade-only resources are skipped.
                if (resource?.m_resItem == null || resource.m_upgraderResource)
                {
                    continue;
                }

                int amount = 0;
                // Sums GetAmount for each level from 1 to the item's quality, so an upgraded item
                // returns the materials of its craft and of each upgrade.
                for (var q = 1; q <= quality; q++)
                {
                    amount += resource.GetAmount(q);
                }

                if (amount > 0)
                {
                    // The amount stays fractional (amount × crafts × rate), and Collect floors it
                    // later.
                    Add(into, resource.m_resItem.gameObject, amount * perCraft * rate);
                }
            }
        }

        // Opfer-Produkte eines verzauberten Gegenstands über die EpicLoot-Schnittstelle.
        private static void AddEpic(ItemDrop.ItemData item, float factor, Dictionary<GameObject, float> into)
        {
            string json;
            try
            {
                // A missing method gives an empty string, which yields no matches.
                json = epicProducts?.Invoke(null, new object[] { item }) as string ?? "";
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target, so the inner message is logged
                // when there is one.
                Coils.Log.LogWarning("Blitzspulen: EpicLoot-Opfer-Produkte nicht gelesen: " + (e.InnerException?.Message ?? e.Message));
                return;
            }

            foreach (Match match in Product.Matches(json))
            {
                var prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(match.Groups[1].Value)
                    : null;
                // Unknown prefabs, prefabs without an ItemDrop, and amounts that are unparsable or
                // not positive are skipped.
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null
                    && int.TryParse(match.Groups[2].Value, out var amount) && amount > 0)
                {
                    // Der Satz gilt je Stück des Stapels.
                    Add(into, prefab, amount * Mathf.Max(1, item.m_stack) * factor);
                }
            }
        }

        private static void Add(Dictionary<GameObject, float> into, GameObject prefab, float amount)
        {
            // A missing key starts at 0, so amounts for the same prefab add up across items.
            into.TryGetValue(prefab, out var current);
            into[prefab] = current + amount;
        }

        private static void Collect(Dictionary<GameObject, float> from, Dictionary<GameObject, int> into)
        {
            // Adding 0.0001 before flooring keeps a float sum like 2.99995 at 3 instead of 2.
            foreach (var kv in from)
            {
                // ganze Stücke nach unten; die Brüche sind der Verlust der Verfahren
                var whole = Mathf.FloorToInt(kv.Value + 0.0001f);
                if (whole <= 0)
                {
                    continue;
                }

                into.TryGetValue(kv.Key, out var current);
                into[kv.Key] = current + whole;
            }
        }

        // Zuerst in den Puffer, was nicht hineinpasst, auf den Boden vor den Vernichter.
        private static void Deliver(Incinerator incinerator, Dictionary<GameObject, int> refund)
        {
            var inventory = incinerator.m_container.GetInventory();
            // The drop point is 1.6 m in front of the incinerator and 0.8 m up.
            var position = incinerator.transform.position
                + incinerator.transform.forward * 1.6f + Vector3.up * 0.8f;

            foreach (var kv in refund)
            {
                var itemDrop = kv.Key.GetComponent<ItemDrop>();
                var remaining = kv.Value;
                // Refunds are handed out in chunks of at most the max stack size, e.g. 130 with
                // max 50 becomes 50, 50, 30.
                var max = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
                while (remaining > 0)
                {
                    var stack = Mathf.Min(remaining, max);

                    // A chunk the container cannot take is dropped as a cloned item whose stack is
                    // the chunk size.
                    if (!inventory.CanAddItem(kv.Key, stack) || !inventory.AddItem(kv.Key, stack))
                    {
                        var item = itemDrop.m_itemData.Clone();
                        item.m_dropPrefab = kv.Key;
                        item.m_stack = stack;
                        ItemDrop.DropItem(item, stack, position, Quaternion.identity);
                    }

                    remaining -= stack;
                }
            }
        }

        // EpicLoot ist optional; ohne seine Schnittstelle kommen nur die Baumaterialien zurück.
        private static bool FindEpicLoot()
        {
            // The lookup happens once, so a plugin loaded later is not picked up. Later calls only
            // report whether the sacrifice method was found.
            if (epicSearched)
            {
                return epicProducts != null;
            }

            epicSearched = true;
            if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out var info)
                || info.Instance == null)
            {
                return false;
            }

            // Each method is looked up as public static, taking one ItemData parameter, on the API
            // type in the plugin's assembly.
            var api = info.Instance.GetType().Assembly.GetType("EpicLoot.API");
            epicProducts = api?.GetMethod("GetSacrificeProductsJson",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(ItemDrop.ItemData) },
                null);
            epicIsMagic = api?.GetMethod("IsMagicItem",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(ItemDrop.ItemData) },
                null);
            epicIsEpicLoot = api?.GetMethod("IsEpicLootItem",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(ItemDrop.ItemData) },
                null);

            Coils.Log.LogInfo(epicProducts != null
                ? "Blitzspulen: EpicLoot erkannt, Opfer-Produkte kommen zurück."
                : "Blitzspulen: EpicLoot ohne Opfer-Schnittstelle, nur Baumaterialien.");
            // Only the sacrifice method decides availability. The two item checks may be null, and
            // IsEpicLootItem copes with that.
            return epicProducts != null;
        }

        // Ohne Antwort der Schnittstelle entscheidet der Namenspräfix $mod_epicloot.
        private static bool IsEpicLootItem(ItemDrop.ItemData item)
        {
            try
            {
                // A true magic check wins, and otherwise the loot check answers when it exists.
                // Any reflection error falls through to the name prefix.
                if (epicIsMagic?.Invoke(null, new object[] { item }) is bool magic && magic)
                {
                    return true;
                }

                if (epicIsEpicLoot != null)
                {
                    return epicIsEpicLoot.Invoke(null, new object[] { item }) is bool loot && loot;
                }
            }
            catch
            {
            }

            return item.m_shared.m_name.StartsWith("$mod_epicloot", StringComparison.Ordinal);
        }

        private static void ShowInfo(int percent, string list)
        {
            // Messages are shown only where a HUD and a local player exist.
            if (MessageHud.instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            // The item name tokens in the list are localized before the percent and names are put
            // into the gcbs_result text.
            var names = Localization.instance != null ? Localization.instance.Localize(list) : list;
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.TopLeft,
                GC.Shared.GcLoc.Get("gcbs_result", percent.ToString(), names),
                0, null, false, true);
        }

        private static void PlayBolts(Vector3 incinerator, ZPackage package)
        {
            // Headless processes and scenes without a ZNetScene draw nothing.
            if (GC.Shared.Gc.IsHeadless || ZNetScene.instance == null)
            {
                return;
            }

            var prefab = ZNetScene.instance.GetPrefab("fx_Lightning");
            if (prefab == null)
            {
                return;
            }

            // The count is clamped to 0..MaxBolts, so at most 8 positions are read from the
            // packet.
            var count = Mathf.Clamp(package.ReadInt(), 0, MaxBolts);
            // Positions farther from the incinerator than the coil range plus crown height plus 1
            // m are skipped.
            var limit = Coils.Range.Value + Coils.CrownHeight + 1f;
            for (var i = 0; i < count; i++)
            {
                var position = package.ReadVector3();
                if (Vector3.Distance(position, incinerator) > limit)
                {
                    continue;
                }

                GameObject bolt;
                // The copy is instantiated with network-view init and terrain ops switched off, so
                // it stays local and leaves the ground alone. Afterwards the terrain flag gets its
                // earlier value back and the init flag is reset to false.
                var terrain = TerrainOp.m_forceDisableTerrainOps;
                ZNetView.m_forceDisableInit = true;
                TerrainOp.m_forceDisableTerrainOps = true;
                try
                {
                    bolt = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                    TerrainOp.m_forceDisableTerrainOps = terrain;
                }

                // Schaden und Geländeänderung des Effekts entfernen, nur das Bild bleibt.
                var parts = bolt.GetComponentsInChildren<Component>(true)
                    .Where(c => c is Aoe || c is TerrainOp || c is TerrainModifier)
                    .ToList();
                foreach (var component in parts)
                {
                    // DestroyImmediate removes these components, inactive children included, at
                    // once rather than at the end of the frame.
                    UnityEngine.Object.DestroyImmediate(component);
                }

                // The bolt object is removed after 6 seconds.
                UnityEngine.Object.Destroy(bolt, 6f);
            }
        }
    }
}
