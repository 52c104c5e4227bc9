// Stand-in for what the unique leash, whistle and saddle effects reach in the game: the asksvin, moose and bear, the meadows' finds, and the world's generator that tells the biome.
using UnityEngine;

internal static partial class VanillaPrefabs
{
    // Named to run after Tiere and TiereReiten.
    [More]
    static void Uniques()
    {
        WorldGenerator.instance ??= new WorldGenerator();
        Animal("Asksvin", "$enemy_asksvin", 300f, typeof(Tameable));
        Animal("Moose", "$enemy_moose", 400f, typeof(Tameable));
        Animal("Bjorn", "$enemy_bjorn", 800f, typeof(Tameable));
        Item("Mushroom", "$item_mushroomcommon", 50, 0.1f);
        Item("Dandelion", "$item_dandelion", 50, 0.1f);
    }
}

public partial class Character
{
    // Until when a stagger holds the character.
    public float m_staggerUntil;
}
