// Stand-in for the game's material manager: per-object shader value overrides put on copies of the renderers' materials, and taken off again.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    // Per renderer: its own materials and the values laid over them.
    sealed class Tint
    {
        internal Material[] original;
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
    }

    readonly Dictionary<Renderer, Tint> m_tints = new Dictionary<Renderer, Tint>();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Sets the shader value on every renderer of the object and its children.
    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (!m_tints.TryGetValue(renderer, out Tint tint))
                m_tints[renderer] = tint = new Tint { original = renderer.sharedMaterials };
            tint.values[nameID] = value;
            Apply(renderer, tint);
        }
    }

    // Takes the value off again; with no value left the renderers get their own materials back.
    public void ResetValue(GameObject go, int nameID)
    {
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (!m_tints.TryGetValue(renderer, out Tint tint) || !tint.values.Remove(nameID)) continue;
            if (tint.values.Count > 0)
            {
                Apply(renderer, tint);
                continue;
            }
            renderer.sharedMaterials = tint.original;
            m_tints.Remove(renderer);
        }
    }

    static void Apply(Renderer renderer, Tint tint)
    {
        renderer.sharedMaterials = tint.original.Select(source =>
        {
            if (source == null) return null;
            var copy = new Material(source);
            foreach (var pair in tint.values)
            {
                switch (pair.Value)
                {
                    case Color c: copy.SetColor(pair.Key, c); break;
                    case float f: copy.SetFloat(pair.Key, f); break;
                    case int i: copy.SetFloat(pair.Key, i); break;
                    case Texture t: copy.SetTexture(pair.Key, t); break;
                }
            }
            return copy;
        }).ToArray();
    }
}
