// Stand-in for Jotunn's CustomPrefab: a mod's prefab waiting to be registered in the game's ZNetScene.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        // Asks for references to vanilla assets to be resolved; the stand-in's prefabs already hold real references.
        public bool FixReference { get; set; }

        public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(Prefab.name);

        public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
    }
}
