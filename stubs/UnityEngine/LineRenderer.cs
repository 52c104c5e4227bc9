// Stand-in for the Unity engine's line renderer: the points of a line, kept as data; nothing is drawn.
using System;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        public Vector3 GetPosition(int index) => positions[index];
    }
}
