// Stand-in for Jotunn's ItemManager: the mods' items and status effects, put into the game's ObjectDB (items with their recipes) and ZNetScene when the world starts, or at once when it runs.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        static ItemManager instance;
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static ItemManager Instance => instance ??= new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        // What was added before the world start goes into the ObjectDB once the prefabs are registered.
        ItemManager() => PrefabManager.OnPrefabsRegistered += Register;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Log.LogWarning("Not adding item " + customItem + ": no ItemDrop");
                return false;
            }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Log.LogWarning("Item " + customItem + " was already added");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            if (ObjectDB.instance != null && ZNetScene.instance != null) Register();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid() || StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name)) return false;
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) Register();
            return true;
        }

        // Each item and recipe once into the running ObjectDB; the look-ups are refreshed.
        void Register()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (CustomItem item in Items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (item.Recipe == null || db.m_recipes.Contains(item.Recipe.Recipe)) continue;
                item.Recipe.Resolve();
                db.m_recipes.Add(item.Recipe.Recipe);
            }
            foreach (CustomStatusEffect effect in StatusEffects)
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            db.UpdateRegisters();
        }
    }
}
