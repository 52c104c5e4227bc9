// Stand-in for the game's creatures the species code works on (bears, lox, asksvin, moose, neck, deer, hare, seal, their young, the lox saddle), their foods, hides and metals, and the creatures' attacks.
using System.Linq;
using UnityEngine;

internal static partial class VanillaPrefabs
{
    // Runs before Tiere, which lays what they make on the item layer.
    [More]
    static void Foods()
    {
        foreach (string food in new[] { "Honey", "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat", "NeckTail", "ChickenMeat", "HareMeat",
            "MooseMeat", "SerpentMeat", "BoneMawSerpentMeat", "BugMeat", "VoltureMeat", "AsksvinMeat", "BjornMeat", "RottenMeat",
            "FishRaw", "Blueberries", "Mushroom", "Carrot", "MushroomJotunPuffs", "BjornHide", "Bronze", "UndeadBjornRibcage" })
            Item(food, "$item_" + food.ToLowerInvariant(), 50, 0.5f);
        Item("SaddleLox", "$item_saddle_lox", 1, 20f);
        Item("creature_attack", "$item_attack", 1, 0f);
    }

    // Runs after Tiere: the creatures come behind the boar and its piglet.
    [More]
    static void Wildlife()
    {
        GameObject attack = s_all.Find(p => p.name == "creature_attack");
        foreach (string adult in new[] { "Boar", "Wolf" })
            s_all.Find(p => p.name == adult).GetComponent<Humanoid>().m_defaultItems = new[] { attack };

        GameObject lox = Animal("Lox", "$enemy_lox", 1000f, typeof(Tameable), typeof(Procreation));
        lox.GetComponent<Tameable>().m_saddleItem = s_all.Find(p => p.name == "SaddleLox").GetComponent<ItemDrop>();
        lox.GetComponent<Procreation>().m_offspring = Young("Lox_Calf", "$enemy_loxcalf", lox);
        Young("Asksvin_hatchling", "$enemy_asksvin_hatchling", Animal("Asksvin", "$enemy_asksvin", 200f, typeof(Tameable)));
        Young("Moose_calf", "$enemy_moosecalf", Animal("Moose", "$enemy_moose", 300f, typeof(Tameable)));
        Bone(Animal("Bjorn", "$enemy_bjorn", 400f, typeof(CharacterDrop), typeof(Rigidbody)));
        Bone(Animal("Unbjorn", "$enemy_unbjorn", 800f, typeof(CharacterDrop), typeof(Rigidbody)));
        // The bears' bite, slam and swipe.
        foreach (string bear in new[] { "Bjorn", "Unbjorn" })
            s_all.Find(p => p.name == bear).GetComponent<Humanoid>().m_defaultItems =
                new[] { "_bite", "_slam", "_swipe_combo" }.Select(kind => Attack(bear.ToLowerInvariant() + kind)).ToArray();
        MonsterAI neck = Animal("Neck", "$enemy_neck", 10f).GetComponent<MonsterAI>();
        neck.m_fleeIfNotAlerted = neck.m_afraidOfFire = true;
        foreach (string shy in new[] { "Deer", "Hare", "Seal" })
        {
            GameObject go = Make(shy, typeof(ZNetView), typeof(Character), typeof(AnimalAI), typeof(CapsuleCollider));
            go.layer = LayerMask.NameToLayer("character");
            go.GetComponent<Character>().m_name = "$enemy_" + shy.ToLowerInvariant();
        }
        foreach (string name in new[] { "Lox", "Asksvin", "Moose", "Bjorn", "Unbjorn", "Neck", "Deer", "Hare", "Seal" })
        {
            GameObject go = s_all.Find(p => p.name == name);
            Humanoid body = go.GetComponent<Humanoid>();
            if (body != null && (body.m_defaultItems == null || body.m_defaultItems.Length == 0)) body.m_defaultItems = new[] { attack };
            Skin(go);
        }
    }

    // A young that flees until grown into the adult.
    static GameObject Young(string name, string token, GameObject adult)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Humanoid), typeof(AnimalAI), typeof(Growup), typeof(CapsuleCollider));
        go.layer = LayerMask.NameToLayer("character");
        go.GetComponent<Humanoid>().m_name = token;
        go.GetComponent<Growup>().m_grownPrefab = adult;
        return go;
    }

    // The bear's back bone, where a saddle sits.
    static void Bone(GameObject go)
    {
        var spine = new GameObject("Spine_02");
        spine.transform.SetParent(go.transform, false);
        spine.transform.localPosition = new Vector3(0f, 2f, 0f);
    }

    // The creature's skin: a mesh whose material takes star colours, and the looks of one and two stars.
    static void Skin(GameObject go)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        SkinnedMeshRenderer skin = visual.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { bounds = new Bounds(Vector3.up, Vector3.one) };
        var material = new Material(Shader.Find("Custom/Creature")) { name = go.name + "_mat", mainTexture = new Texture2D(4, 4) };
        material.SetFloat("_Hue", 0f);
        material.SetFloat("_Saturation", 0f);
        material.SetFloat("_Value", 0f);
        skin.sharedMaterial = material;
        LevelEffects looks = visual.AddComponent<LevelEffects>();
        looks.m_mainRender = skin;
        looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_saturation = 0.1f });
        looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_saturation = 0.2f });
    }
}
