// Stand-in for Jotunn's PrefabManager: the mods' prefabs, made from vanilla ones or empty, registered in the game's ZNetScene when the world starts.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        GameObject container;
        ZNetScene startedScene;

        public static PrefabManager Instance => instance ??= new PrefabManager();

        // Fired when the world starts and the vanilla prefabs can be looked up; the place to clone them.
        public static event Action OnVanillaPrefabsAvailable;
        // Fired right after, once the added prefabs are in the ZNetScene.
        public static event Action OnPrefabsRegistered;

        // The added prefabs by name.
        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();

        // Prefabs live under an inactive holder, so they never wake like objects in the world.
        internal Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("Jotunn_Prefabs");
                    container.SetActive(false);
                    Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Log.LogError("Cannot clone " + baseName + " as " + name + ": no prefab of that name");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) return null;
            GameObject prefab = Object.Instantiate(baseObject, Container, false);
            prefab.name = name;
            return prefab;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Log.LogWarning("Not adding an empty prefab");
                return;
            }
            string name = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(name))
            {
                Log.LogWarning("Prefab " + name + " was already added");
                return;
            }
            Prefabs[name] = customPrefab;
            // Added after the world start it goes into the running ZNetScene at once.
            if (ZNetScene.instance != null) Register(ZNetScene.instance, customPrefab.Prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom)) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        static void Register(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject present) && present != null)
            {
                if (present != prefab) Log.LogWarning("Prefab " + prefab.name + " is already in the ZNetScene");
                return;
            }
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }

        // The world has started once both ZNetScene and ObjectDB are awake (once per ZNetScene): the mods clone vanilla
        // prefabs, their prefabs go into the ZNetScene, then they hear it is done.
        internal void WorldStarted()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ObjectDB.instance == null || scene == startedScene) return;
            startedScene = scene;
            Invoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            foreach (CustomPrefab custom in Prefabs.Values.ToList())
                if (custom.Prefab != null) Register(scene, custom.Prefab);
            Invoke(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        // Each handler runs on its own, so one mod's failure does not keep the others from their work.
        internal static void Invoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError("Handler " + handler.Method.DeclaringType?.FullName + "." + handler.Method.Name + " of " + name + " failed: " + e); }
            }
        }

        // Looks up game assets of any kind by name: the added prefabs, the ZNetScene, the ObjectDB, then every object loaded.
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                foreach (GameObject candidate in Known())
                {
                    if (candidate == null || candidate.name != name) continue;
                    Object found = Pick(candidate, type);
                    if (found != null) return found;
                }
                foreach (Object candidate in Object.FindObjectsOfType<Object>(true))
                {
                    if (type.IsInstanceOfType(candidate) && NameOf(candidate) == name) return candidate;
                }
                return null;
            }

            static IEnumerable<GameObject> Known()
            {
                if (instance != null)
                    foreach (CustomPrefab custom in instance.Prefabs.Values) yield return custom.Prefab;
                if (ZNetScene.instance != null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs) yield return prefab;
                if (ObjectDB.instance != null)
                    foreach (GameObject item in ObjectDB.instance.m_items) yield return item;
            }

            static Object Pick(GameObject go, Type type)
            {
                if (type.IsInstanceOfType(go)) return go;
                return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
            }

            static string NameOf(Object o) => o is Component c ? c.gameObject.name : o.name;
        }
    }
}
