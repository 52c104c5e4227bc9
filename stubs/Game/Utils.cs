// Stand-in for the game's small helpers: the stable string hash behind every ZDO key and RPC name, prefab names, shader property ids.
using UnityEngine;

public static partial class StringExtensionMethods
{
    // The same number for the same text on every machine and every run (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static partial class Utils
{
    // The prefab an object was made from: its name without the "(Clone)" that Instantiate adds.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).TrimEnd();
    }
}

public static partial class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}
