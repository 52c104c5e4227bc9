/*
 * Turns a polyline into a rope mesh by repeating the tile from RopeModel along it. Build measures
 * arc length, computes tangents and a frame carried from point to point, chooses how many tiles
 * fit, and places each tile's rings on that frame. Topology rebuilds triangles and UVs only when
 * the tile count changes, and a tolerance keeps that count steady while the length wavers. The
 * working arrays persist between calls and only grow. Destroy releases the mesh.
 */
using GC.Shared;
using UnityEngine;

namespace GC.Server.Leash;

// Das Seil als Mesh: das Seilglied längs einer Kurve wiederholt.
internal sealed class RopeMesh
{
    private const int MaxTiles = 1000;
    /// <summary>
    /// Build rejects curves longer than this.
    /// </summary>
    private const float MaxLength = 150f;

    internal readonly Mesh Mesh;

    internal RopeMesh(string name)
    {
        Mesh = new Mesh { name = name };
        Mesh.MarkDynamic();
    }

    internal void Destroy()
    {
        if (Mesh != null)
        {
            Object.Destroy(Mesh);
        }
    }

    // Das Seil aus dem Seilglied: die Glieder längs der Kurve, ihre Ringe auf den
    // mitgeführten Rahmen gesetzt.
    internal bool Build(Vector3[] points, int count, Vector3 origin)
    {
        // Returns false and leaves the mesh unchanged when there is no tile, when there are fewer
        // than two points, or when the length falls outside 0.001 to MaxLength.
        Gcm tile = RopeModel.Tile;
        if (tile == null || count < 2)
        {
            return false;
        }
        if (lengths.Length < count)
        {
            lengths = new float[count];
            tangents = new Vector3[count];
            frameNormals = new Vector3[count];
        }
        lengths[0] = 0f;
        for (int i = 1; i < count; i++)
        {
            // Cumulative arc length: points (0,0,0), (0,0,3), (4,0,3) give 0, 3, 7.
            lengths[i] = lengths[i - 1] + (points[i] - points[i - 1]).magnitude;
        }
        float length = lengths[count - 1];
        if (length < 0.001f || length > MaxLength)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            // Uses the central difference of the neighbours, which is one-sided at the ends. A
            // zero chord copies the previous tangent, or uses forward at the first point.
            Vector3 chord = points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)];
            tangents[i] = chord.sqrMagnitude > 1e-12f ? chord.normalized : i > 0 ? tangents[i - 1] : Vector3.forward;
        }
        // Der Rahmen wird von Punkt zu Punkt mitgeführt und verdreht sich nicht.
        Vector3 side = Vector3.Cross(tangents[0], Vector3.up);
        // A vertical tangent makes the cross with up vanish, so forward is used instead.
        if (side.sqrMagnitude < 1e-6f)
        {
            side = Vector3.Cross(tangents[0], Vector3.forward);
        }
        frameNormals[0] = side.normalized;
        for (int i = 1; i < count; i++)
        {
            // Removes the part of the previous normal that lies along the new tangent, which keeps
            // the frame perpendicular without spinning it about the rope.
            Vector3 carried = frameNormals[i - 1] - Vector3.Dot(frameNormals[i - 1], tangents[i]) * tangents[i];
            frameNormals[i] = carried.sqrMagnitude > 1e-12f ? carried.normalized : frameNormals[i - 1];
        }

        float tileLength = RopeModel.TileLength;
        float exact = length / tileLength;
        int bends = Mathf.Clamp(Mathf.RoundToInt(exact), 1, MaxTiles);
        // Keeps the last count while exact stays within 0.75 of it. For example, with TileLength
        // 0.05 and length 1.02, exact is 20.4: a previous 21 is kept, but a previous 19 gives way
        // to 20.
        if (tiles > 0 && Mathf.Abs(exact - tiles) <= 0.75f)
        {
            bends = tiles;
        }
        // Die Stauchung streckt die Glieder, bis sie die Länge genau decken.
        float squeeze = length / (bends * tileLength);
        // Must run before the vertex loop, since it sizes the vertex and normal buffers for bends
        // tiles.
        Topology(bends, tile);

        // Ein Rahmen je Ring, an seiner Stelle längs der Kurve.
        float[] ring = RopeModel.RingZ;
        int rings = ring.Length;
        if (ringC.Length < bends * rings)
        {
            int amount = Mathf.NextPowerOfTwo(bends * rings);
            ringC = new Vector3[amount];
            ringN = new Vector3[amount];
            ringB = new Vector3[amount];
            ringT = new Vector3[amount];
        }
        int segment = 0;
        for (int bend = 0; bend < bends; bend++)
        {
            for (int r = 0; r < rings; r++)
            {
                float along = Mathf.Min(length, (bend * tileLength + ring[r]) * squeeze);
                // segment carries over from ring to ring and only moves forward. It stops at count
                // − 2 so that segment + 1 stays a valid point.
                while (segment < count - 2 && lengths[segment + 1] < along)
                {
                    segment++;
                }
                float span = lengths[segment + 1] - lengths[segment];
                // Zero-length segments use blend 0 instead of dividing by zero.
                float blend = span > 0.000001f ? Mathf.Clamp01((along - lengths[segment]) / span) : 0f;
                Vector3 tangent = Vector3.Lerp(tangents[segment], tangents[segment + 1], blend).normalized;
                Vector3 normal = Vector3.Lerp(frameNormals[segment], frameNormals[segment + 1], blend);
                // The interpolated normal is projected off the tangent again, and the binormal is
                // their cross product.
                normal = (normal - Vector3.Dot(normal, tangent) * tangent).normalized;
                int k = bend * rings + r;
                // Ring centers are stored relative to origin.
                ringC[k] = Vector3.LerpUnclamped(points[segment], points[segment + 1], blend) - origin;
                ringT[k] = tangent;
                ringN[k] = normal;
                ringB[k] = Vector3.Cross(tangent, normal);
            }
        }

        Vector3[] shape = tile.Positions;
        Vector3[] shapeNormals = tile.Normals;
        int[] ofRing = RopeModel.RingOf;
        int per = shape.Length;
        for (int bend = 0; bend < bends; bend++)
        {
            int below = bend * rings;
            int first = bend * per;
            for (int v = 0; v < per; v++)
            {
                // Each vertex uses its own ring's frame. Its x and y become offsets along the
                // normal and binormal, its z is replaced by the ring's place on the curve, and its
                // normal is rotated into that frame.
                int k = below + ofRing[v];
                Vector3 p = shape[v];
                Vector3 n = shapeNormals[v];
                vertices[first + v] = ringC[k] + p.x * ringN[k] + p.y * ringB[k];
                normals[first + v] = n.x * ringN[k] + n.y * ringB[k] + n.z * ringT[k];
            }
        }
        Mesh.SetVertices(vertices, 0, bends * per);
        Mesh.SetNormals(normals, 0, bends * per);
        // Needed because Topology sets the triangles without computing bounds.
        Mesh.RecalculateBounds();
        return true;
    }

    private Vector3[] vertices = System.Array.Empty<Vector3>();
    private Vector3[] normals = System.Array.Empty<Vector3>();
    private Vector2[] uvs = System.Array.Empty<Vector2>();
    private int[] indices = System.Array.Empty<int>();
    private float[] lengths = System.Array.Empty<float>();
    private Vector3[] tangents = System.Array.Empty<Vector3>();
    private Vector3[] frameNormals = System.Array.Empty<Vector3>();
    private Vector3[] ringC = System.Array.Empty<Vector3>();
    private Vector3[] ringN = System.Array.Empty<Vector3>();
    private Vector3[] ringB = System.Array.Empty<Vector3>();
    private Vector3[] ringT = System.Array.Empty<Vector3>();

    // Die Dreiecke des Bandes. Bleibt die Zahl der Glieder, entsteht kein Dreieck neu.
    private int tiles;
    private void Topology(int count, Gcm tile)
    {
        if (count == tiles)
        {
            return;
        }
        tiles = count;
        int glied = tile.Positions.Length;
        int triglied = tile.Indices.Length;
        // Capacity grows to the next power of two in tiles, so small growth does not reallocate
        // each time.
        if (vertices.Length < count * glied)
        {
            int amount = Mathf.NextPowerOfTwo(count);
            vertices = new Vector3[amount * glied];
            normals = new Vector3[amount * glied];
            uvs = new Vector2[amount * glied];
            indices = new int[amount * triglied];
        }
        for (int zyklus = 0; zyklus < count; zyklus++)
        {
            System.Array.Copy(tile.Uvs, 0, uvs, zyklus * glied, glied);
            for (int trig = 0; trig < triglied; trig++)
            {
                // Each copy's indices are offset by its position times the tile's vertex count.
                indices[zyklus * triglied + trig] = tile.Indices[trig] + zyklus * glied;
            }
        }
        Mesh.Clear();
        // 16 Bit reicht bis zu 65535 Ecken.
        Mesh.indexFormat = count * glied > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        // These vertices may be stale; Build overwrites them right after.
        Mesh.SetVertices(vertices, 0, count * glied);
        Mesh.SetNormals(normals, 0, count * glied);
        Mesh.SetUVs(0, uvs, 0, count * glied);
        Mesh.SetTriangles(indices, 0, count * triglied, 0, false);
    }
}
