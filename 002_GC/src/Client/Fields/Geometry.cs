using System.Collections.Generic;
using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Flächenrechnung der Felder auf der XZ-Ebene; die Höhe zählt nirgends,
    /// außer beim Boden.
    /// </summary>
    internal static class Geometry
    {
        /// <summary>
        /// Shoelace formula: positive when the corners run counter-clockwise in x and z.
        /// </summary>
        internal static float SignedArea(List<Vector3> points)
        {
            float sum = 0f;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                sum += points[j].x * points[i].z - points[i].x * points[j].z;
            }
            return sum * 0.5f;
        }

        /// <summary>Punkt im Vieleck (gerade-ungerade-Regel).</summary>
        internal static bool Contains(List<Vector3> points, float x, float z)
        {
            bool inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                Vector3 a = points[i], b = points[j];
                if ((a.z > z) != (b.z > z) && x < (b.x - a.x) * (z - a.z) / (b.z - a.z) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Abstand zur nächsten Kante des geschlossenen Rands.</summary>
        internal static float EdgeDistance(List<Vector3> points, Vector3 point)
        {
            float best = float.MaxValue;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                Vector2 a = new Vector2(points[j].x, points[j].z), b = new Vector2(points[i].x, points[i].z);
                Vector2 p = new Vector2(point.x, point.z), ab = b - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
            }
            return best;
        }

        /// <summary>
        /// The two segments cross properly; touching in an end point or running along each other
        /// does not count.
        /// </summary>
        internal static bool Crosses(Vector3 a1, Vector3 a2, Vector3 b1, Vector3 b2)
        {
            float d1 = Side(b1, b2, a1), d2 = Side(b1, b2, a2);
            float d3 = Side(a1, a2, b1), d4 = Side(a1, a2, b2);
            return d1 * d2 < 0f && d3 * d4 < 0f;
        }

        private static float Side(Vector3 a, Vector3 b, Vector3 p)
        {
            return (b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x);
        }

        /// <summary>Die Ränder schneiden sich, oder eines liegt im anderen.</summary>
        internal static bool Overlaps(List<Vector3> a, List<Vector3> b)
        {
            for (int i = 0, j = a.Count - 1; i < a.Count; j = i++)
            {
                for (int k = 0, l = b.Count - 1; k < b.Count; l = k++)
                {
                    if (Crosses(a[j], a[i], b[l], b[k]))
                    {
                        return true;
                    }
                }
            }
            return Holds(a, b) || Holds(b, a);
        }

        // A corner of inner lies inside outer (one on its rim does not count, so fields may share an
        // edge), or the corners' mean does.
        private static bool Holds(List<Vector3> outer, List<Vector3> inner)
        {
            Vector3 mean = Field.Centroid(inner);
            if (Contains(outer, mean.x, mean.z))
            {
                return true;
            }
            foreach (Vector3 p in inner)
            {
                if (Contains(outer, p.x, p.z) && EdgeDistance(outer, p) > 0.01f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Bodenhöhe am Punkt; ohne Welt bleibt die eigene Höhe.</summary>
        internal static float Ground(Vector3 point)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }
    }
}
