using System.Collections.Generic;
using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Hängt am Welt-Objekt GC_Field: liest das Feld aus dem ZDO und zeichnet
    /// Rand und Fläche, solange der Kultivator gehalten wird.
    /// </summary>
    public class FieldView : MonoBehaviour
    {
        /// <summary>Alle lebenden Felder.</summary>
        internal static readonly List<FieldView> All = new List<FieldView>();

        internal ZNetView View;

        private Field data;
        // The point bytes the data was read from; Field.Write stores new bytes, so a change of the
        // array means the field changed.
        private byte[] readFrom;
        private Field drawn;
        private LineRenderer outline;
        private MeshRenderer area;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>Das Feld aus dem ZDO; null ohne gültiges ZDO oder ohne gültigen Rand.</summary>
        internal Field Data
        {
            get
            {
                if (View == null || !View.IsValid())
                {
                    return null;
                }
                byte[] pts = View.GetZDO().GetByteArray(Field.PointsHash, null);
                if (!ReferenceEquals(pts, readFrom))
                {
                    readFrom = pts;
                    data = Field.Read(View.GetZDO());
                }
                return data;
            }
        }

        internal void Show(bool show)
        {
            Field field = show ? Data : null;
            if (field != null && field != drawn)
            {
                Draw(field);
            }
            if (outline != null)
            {
                outline.enabled = field != null;
                area.enabled = field != null;
            }
        }

        private void Draw(Field field)
        {
            drawn = field;
            if (outline == null)
            {
                outline = Part("Outline").AddComponent<LineRenderer>();
                outline.useWorldSpace = true;
                outline.loop = true;
                outline.widthMultiplier = 0.08f;
                outline.material = Materials.Line;
                GameObject fill = Part("Fill");
                fill.AddComponent<MeshFilter>().sharedMesh = new Mesh();
                area = fill.AddComponent<MeshRenderer>();
                area.sharedMaterial = Materials.Fill;
            }
            // Raised a little, so uneven ground does not hide the outline.
            Vector3[] rim = new Vector3[field.Points.Count];
            for (int i = 0; i < rim.Length; i++)
            {
                rim[i] = field.Points[i] + Vector3.up * 0.1f;
            }
            outline.positionCount = rim.Length;
            outline.SetPositions(rim);
            Mesh mesh = area.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] vertices = new Vector3[rim.Length];
            for (int i = 0; i < rim.Length; i++)
            {
                vertices[i] = rim[i] - transform.position;
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.triangles = Triangles(field.Points).ToArray();
            mesh.RecalculateBounds();
        }

        private GameObject Part(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        /// <summary>
        /// Ear clipping on the XZ plane: cuts off one corner after another whose triangle turns
        /// the outline's way and holds no other corner.
        /// </summary>
        private static List<int> Triangles(List<Vector3> points)
        {
            List<int> left = new List<int>();
            for (int i = 0; i < points.Count; i++)
            {
                left.Add(i);
            }
            bool ccw = Geometry.SignedArea(points) > 0f;
            List<int> triangles = new List<int>();
            while (left.Count > 3)
            {
                int cut = 0;
                for (int i = 0; i < left.Count; i++)
                {
                    List<Vector3> ear = new List<Vector3>
                    {
                        points[left[(i + left.Count - 1) % left.Count]], points[left[i]], points[left[(i + 1) % left.Count]],
                    };
                    if ((Geometry.SignedArea(ear) > 0f) != ccw || left.Exists(k => !ear.Contains(points[k]) && Geometry.Contains(ear, points[k].x, points[k].z)))
                    {
                        continue;
                    }
                    cut = i;
                    break;
                }
                // Without an ear (a broken outline) the first corner is cut, so the loop ends.
                triangles.Add(left[(cut + left.Count - 1) % left.Count]);
                triangles.Add(left[cut]);
                triangles.Add(left[(cut + 1) % left.Count]);
                left.RemoveAt(cut);
            }
            triangles.AddRange(left);
            return triangles;
        }
    }
}
