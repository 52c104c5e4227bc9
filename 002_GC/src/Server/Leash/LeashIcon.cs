/*
 * Draws a 128-pixel leash sprite by mixing a tier colour and a fixed grey over a shape. The shape
 * is rasterized once into three shared per-pixel buffers. It is made of three coiled rings, an
 * open loop, a rope end and a small metal ring, each a polyline traced as a shaded tube. Create
 * reuses the cached buffers for every colour but builds a new texture and sprite each call. Both
 * are flagged HideAndDontSave, so they are neither saved with the scene nor unloaded with unused
 * assets.
 */
using UnityEngine;

namespace GC.Server.Leash
{
	//The item's inventory icon is drawn here in code, in the tier's colour with metal parts.
	internal static class LeashIcon
	{
		private const int Size = 128;
		private static readonly Color Metal = new Color(0.72f, 0.72f, 0.76f);

		/// <summary>
		/// Per-pixel weights indexed y * Size + x: how much tier colour and how much metal each
		/// pixel takes, and its opacity.
		/// </summary>
		private static float[] colorPart;
		private static float[] metalPart;
		private static float[] alpha;

		public static Sprite Create(Color color)
		{
			BuildShape();

			Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
			texture.filterMode = FilterMode.Bilinear;
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.hideFlags = HideFlags.HideAndDontSave;

			Color[] pixels = new Color[Size * Size];
			for (int i = 0; i < pixels.Length; i++)
			{
				// Untouched pixels keep the default Color, which is fully transparent.
				if (alpha[i] <= 0)
					continue;
				// For example, a rope pixel with colour weight 0.8 gets 0.8 of the tier colour and
				// no grey, while the metal ring takes only grey.
				Color pixel = color * colorPart[i] + Metal * metalPart[i];
				pixel.a = alpha[i];
				pixels[i] = pixel;
			}
			texture.SetPixels(pixels);
			texture.Apply();

			// The pivot is at the centre, at 100 pixels per unit.
			Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
			sprite.hideFlags = HideFlags.HideAndDontSave;
			return sprite;
		}

		private static void BuildShape()
		{
			// A null alpha buffer means the shape is not built yet; later calls reuse the buffers.
			if (alpha != null)
				return;
			colorPart = new float[Size * Size];
			metalPart = new float[Size * Size];
			alpha = new float[Size * Size];

			//coordinates are fractions of the icon, y up, like every unity texture
			DrawCurve(Ellipse(0.47f, 0.43f, 0.31f, 0.21f, 0f, 1f), 0.04f, 1f, 0f); //three coiled rings
			// A colour share of 0.92 draws the middle ring slightly darker than the other two.
			DrawCurve(Ellipse(0.50f, 0.47f, 0.28f, 0.19f, 0f, 1f), 0.04f, 0.92f, 0f);
			DrawCurve(Ellipse(0.53f, 0.51f, 0.25f, 0.17f, 0f, 1f), 0.04f, 1f, 0f);
			// The from and to values are fractions of a full turn, so 0.15 to 0.95 leaves a gap of
			// a fifth of the ellipse.
			DrawCurve(Ellipse(0.74f, 0.77f, 0.12f, 0.10f, 0.15f, 0.95f), 0.034f, 1f, 0f); //an open loop
			DrawCurve(Line(0.24f, 0.36f, 0.15f, 0.19f), 0.034f, 1f, 0f); //the rope's end
			// A colour share of 0 and a metal share of 1 make this part pure grey.
			DrawCurve(Ellipse(0.13f, 0.14f, 0.06f, 0.06f, 0f, 1f), 0.017f, 0f, 1f); //a metal ring at its end
		}

		private static System.Collections.Generic.List<Vector2> Ellipse(float cx, float cy, float rx, float ry, float from, float to)
		{
			System.Collections.Generic.List<Vector2> points = new System.Collections.Generic.List<Vector2>();
			// This gives 73 points for 72 segments, so a 0 to 1 sweep ends where it started.
			int segments = 72;
			for (int i = 0; i <= segments; i++)
			{
				float a = Mathf.Lerp(from, to, i / (float)segments) * Mathf.PI * 2f;
				points.Add(new Vector2(cx + Mathf.Cos(a) * rx, cy + Mathf.Sin(a) * ry));
			}
			return points;
		}

		private static System.Collections.Generic.List<Vector2> Line(float x0, float y0, float x1, float y1)
		{
			System.Collections.Generic.List<Vector2> points = new System.Collections.Generic.List<Vector2>();
			int segments = 12;
			for (int i = 0; i <= segments; i++)
				points.Add(Vector2.Lerp(new Vector2(x0, y0), new Vector2(x1, y1), i / (float)segments));
			return points;
		}

		//Draws a curve as an anti-aliased tube over what is already there, shaded brighter at its
		//middle and darker at its rim, with a slight wave along its length.
		private static void DrawCurve(System.Collections.Generic.List<Vector2> curve, float thickness, float colorShare, float metalShare)
		{
			// Thickness is a fraction of the icon; for example, 0.04 gives a radius of 5.12
			// pixels.
			float radius = thickness * Size;
			Vector2[] points = System.Linq.Enumerable.ToArray(
				System.Linq.Enumerable.Select(curve, p => p * Size));

			// The curve's bounding box is padded by the radius plus two pixels and clamped to the
			// texture.
			int minX = Mathf.Max(0, Mathf.FloorToInt(System.Linq.Enumerable.Min(points, p => p.x) - radius - 2f));
			int maxX = Mathf.Min(Size - 1, Mathf.CeilToInt(System.Linq.Enumerable.Max(points, p => p.x) + radius + 2f));
			int minY = Mathf.Max(0, Mathf.FloorToInt(System.Linq.Enumerable.Min(points, p => p.y) - radius - 2f));
			int maxY = Mathf.Min(Size - 1, Mathf.CeilToInt(System.Linq.Enumerable.Max(points, p => p.y) + radius + 2f));
			for (int y = minY; y <= maxY; y++)
				for (int x = minX; x <= maxX; x++)
				{
					Vector2 pixel = new Vector2(x + 0.5f, y + 0.5f);

					float distance = float.MaxValue;
					float along = 0;
					float full = 0;
					// Finds the nearest point over all segments; along is the distance along the
					// curve to it, which drives the wave.
					for (int i = 0; i < points.Length - 1; i++)
					{
						Vector2 from = points[i];
						Vector2 across = points[i + 1] - from;
						float length = across.magnitude;
						// The pixel is projected onto the segment and clamped to its ends; a
						// zero-length segment uses its start.
						float u = length > 0 ? Mathf.Clamp01(Vector2.Dot(pixel - from, across) / (length * length)) : 0f;
						float d = Vector2.Distance(pixel, from + across * u);
						if (d < distance)
						{
							distance = d;
							along = full + u * length;
						}
						full += length;
					}
					if (distance > radius + 1f)
						continue;

					// This gives a one-pixel soft edge: full coverage inside the radius, falling
					// to zero at radius + 1. For example, radius 5.12 and distance 5.62 give 0.5.
					float coverage = Mathf.Clamp01(radius + 1f - distance);
					float offCentre = Mathf.Clamp01(distance / radius);
					// Circular cross-section: 1 on the centreline, falling to 0 at the rim.
					float tube = Mathf.Sqrt(Mathf.Max(0f, 1f - offCentre * offCentre));
					// The wave factor stays between 0.76 and 1.
					float wear = 0.88f + 0.12f * Mathf.Sin(along * 0.9f + distance * 0.6f);
					float shade = (0.45f + 0.55f * tube) * wear;
					if (offCentre > 0.82f)
						shade *= 0.6f; //darker rim
					int index = y * Size + x;
					// Blending by coverage over the current values makes later curves cover
					// earlier ones where they overlap.
					colorPart[index] = Mathf.Lerp(colorPart[index], colorShare * shade, coverage);
					metalPart[index] = Mathf.Lerp(metalPart[index], metalShare * shade, coverage);
					alpha[index] = Mathf.Lerp(alpha[index], 1f, coverage);
				}
		}
	}
}
