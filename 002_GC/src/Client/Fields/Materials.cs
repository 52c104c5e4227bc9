using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Gemeinsame Materialien für Rand, Fläche und Vorschau-Linie. Farbe und
    /// Deckkraft kommen aus "12 - Fields"; nachts wird die Fläche gedämpft.
    /// </summary>
    internal static class Materials
    {
        /// <summary>
        /// Share of the fill opacity left at night.
        /// </summary>
        private const float NightDim = 0.4f;

        private static Material line;
        private static Material fill;
        private static Material draft;
        private static bool night;

        internal static Material Line { get { Build(); return line; } }
        internal static Material Fill { get { Build(); return fill; } }
        internal static Material Draft { get { Build(); return draft; } }

        /// <summary>
        /// Sets the colours anew on the shared materials, so every view drawn with them changes at
        /// once.
        /// </summary>
        internal static void Changed()
        {
            Build();
            Color c = Colour(Plugin.Tint.Value);
            line.color = new Color(c.r, c.g, c.b, Plugin.LineOpacity.Value / 100f);
            fill.color = new Color(c.r, c.g, c.b, Plugin.FillOpacity.Value / 100f * (night ? NightDim : 1f));
            draft.color = new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>Jeden Frame mit Kultivator: Tag und Nacht wechseln die Fläche.</summary>
        internal static void Tick()
        {
            bool now = EnvMan.IsNight();
            if (now != night)
            {
                night = now;
                Changed();
            }
        }

        private static void Build()
        {
            if (line != null)
            {
                return;
            }
            Shader shader = Shader.Find("Sprites/Default");
            line = new Material(shader) { name = "GC_FieldLine" };
            fill = new Material(shader) { name = "GC_FieldFill" };
            draft = new Material(shader) { name = "GC_FieldDraft" };
            Changed();
        }

        private static Color Colour(FieldColor tint)
        {
            switch (tint)
            {
                case FieldColor.Orange: return new Color(1f, 0.5f, 0.1f);
                case FieldColor.Red: return new Color(0.9f, 0.15f, 0.1f);
                case FieldColor.Green: return new Color(0.3f, 0.85f, 0.3f);
                case FieldColor.Turquoise: return new Color(0.2f, 0.85f, 0.8f);
                case FieldColor.Blue: return new Color(0.25f, 0.45f, 1f);
                case FieldColor.Purple: return new Color(0.65f, 0.3f, 0.9f);
                case FieldColor.White: return Color.white;
            }
            // Valheim-Gelb
            return new Color(1f, 0.76f, 0.25f);
        }
    }
}
