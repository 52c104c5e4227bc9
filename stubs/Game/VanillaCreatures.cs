// Stand-in for the game's own creature prefabs that breed (wolves, hens and their young) and a projectile they are shot with.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    [More]
    static void Creatures()
    {
        // The cub here has no Growup, so it never turns into a wolf, unlike the game's cub, which
        // grows into one.
        Make("Wolf_cub", typeof(ZNetView), typeof(Humanoid), typeof(AnimalAI), typeof(Tameable));
        Breeder("Wolf", "Wolf_cub", 4, 10f);
        Item("ChickenEgg", "$item_chicken_egg", 20, 1f);
        Breeder("Hen", "ChickenEgg", 4, 5f);
        Projectile arrow = Make("bow_projectile", typeof(ZNetView), typeof(Projectile)).GetComponent<Projectile>();
        arrow.m_gravity = 5f;
        arrow.m_damage.m_pierce = 20f;
    }

    static void Breeder(string name, string offspring, int maxCreatures, float range)
    {
        Procreation procreation = Make(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(Tameable), typeof(Procreation)).GetComponent<Procreation>();
        procreation.GetComponent<Humanoid>().m_name = "$enemy_" + name.ToLowerInvariant();
        procreation.m_offspring = s_all.Find(p => p.name == offspring);
        procreation.m_maxCreatures = maxCreatures;
        procreation.m_totalCheckRange = range;
    }
}
