/*
 * Holds one leash tier's crafting and length settings plus its generated item, named from
 * Material.
 */
namespace GC.Server.Leash
{
  using Jotunn.Entities;
  using UnityEngine;

  // One leash tier = one leash prefab.
  internal sealed class Tier
  {
    public int Level;
    public string Material = "";
    public int Rank;
    public int Amount;
    public int BarAmount;
    public int Station;
    public float Durability = 1.0f;
    public float MinLength;
    public float MaxLength;
    public float MaxLength4;
    public string Bar = "";
    public Color Color;

    public ItemDrop Prefab;
    public CustomItem Item;

    private int prefabHash;

    public string PrefabName => "GC_Leash_" + Material;

    public int PrefabHash
    {
      get
      {
        // Computed on first read and cached; zero marks "not yet computed".
        if (prefabHash == 0)
          prefabHash = PrefabName.GetStableHashCode();
        return prefabHash;
      }
    }
  }
}
