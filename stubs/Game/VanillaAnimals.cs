// Stand-in for the game's animal prefabs and the materials around them: boar and piglet, the chick that hatches from the hen's egg, hides and bars, the wooden pole's layer and name, and item drops lying on the item layer.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    // Named to run after the other [More] methods: it finishes what they made.
    [More]
    static void Tiere()
    {
        foreach (string hide in new[] { "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "AskHide", "MooseHide" })
            Item(hide, "$item_" + hide.ToLowerInvariant(), 50, 1f);
        foreach (string bar in new[] { "Iron", "BlackMetal", "FlametalNew" })
            Item(bar, "$item_" + bar.ToLowerInvariant(), 30, 1f);

        GameObject pole = s_all.Find(p => p.name == "wood_pole");
        pole.layer = LayerMask.NameToLayer("piece");
        pole.GetComponent<Piece>().m_name = "$piece_woodpole";
        BoxCollider post = pole.GetComponent<BoxCollider>();
        post.center = new Vector3(0f, 1f, 0f);
        post.size = new Vector3(0.2f, 2f, 0.2f);

        GameObject boar = Animal("Boar", "$enemy_boar", 10f, typeof(Tameable), typeof(Procreation), typeof(CharacterDrop));
        boar.GetComponent<MonsterAI>().m_consumeItems.Add(s_all.Find(p => p.name == "Raspberry").GetComponent<ItemDrop>());
        GameObject piggy = Animal("Boar_piggy", "$enemy_boarpiggy", 5f, typeof(Growup));
        piggy.GetComponent<Growup>().m_grownPrefab = boar;
        boar.GetComponent<Procreation>().m_offspring = piggy;

        GameObject chick = Animal("Chicken", "$enemy_chicken", 2f, typeof(Growup));
        chick.GetComponent<Growup>().m_grownPrefab = s_all.Find(p => p.name == "Hen");
        EggGrow grow = s_all.Find(p => p.name == "ChickenEgg").AddComponent<EggGrow>();
        grow.m_grownPrefab = chick;
        grow.m_tamed = true;

        // What lies on the ground is found by the item layer and its body.
        foreach (GameObject prefab in s_all)
        {
            if (prefab.GetComponent<ItemDrop>() == null || prefab.GetComponent<Collider>() != null) continue;
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        }
    }

    // A creature with a monster AI, standing on the ground.
    static GameObject Animal(string name, string token, float health, params System.Type[] more)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CapsuleCollider));
        go.layer = LayerMask.NameToLayer("character");
        foreach (System.Type type in more) if (go.GetComponent(type) == null) go.AddComponent(type);
        Humanoid body = go.GetComponent<Humanoid>();
        body.m_name = token;
        body.m_health = health;
        body.m_faction = Character.Faction.ForestMonsters;
        return go;
    }
}
