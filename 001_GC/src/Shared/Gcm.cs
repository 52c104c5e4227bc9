using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GC.Shared
{
    // Ein Modell der GC-Mods als eingebettete .gcm-Datei. Das Format, alles little-endian:
    // int n (Ecken), int m (Indizes), dann n Positionen (x, y, z als float), n Normalen (x, y, z),
    // n UVs (u, v) und m Indizes (int), je drei ein Dreieck.
    public sealed class Gcm
    {
        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector2[] Uvs;
        public int[] Indices;

        // Die Ressource endet auf ".<file>" in der Assembly der aufrufenden Mod; null, wenn sie fehlt.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Gcm Read(string file)
        {
            Assembly asm = Assembly.GetCallingAssembly();
            string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + file));
            if (name == null)
                return null;
            using Stream stream = asm.GetManifestResourceStream(name);
            using BinaryReader reader = new BinaryReader(stream);
            int n = reader.ReadInt32();
            int m = reader.ReadInt32();
            Gcm gcm = new Gcm { Positions = new Vector3[n], Normals = new Vector3[n], Uvs = new Vector2[n], Indices = new int[m] };
            for (int i = 0; i < n; i++)
                gcm.Positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < n; i++)
                gcm.Normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < n; i++)
                gcm.Uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            for (int i = 0; i < m; i++)
                gcm.Indices[i] = reader.ReadInt32();
            return gcm;
        }

        public Mesh ToMesh(string name) => Combine(name, this);

        // Ein Mesh, je Teil ein Submesh in der Reihenfolge der Teile.
        public static Mesh Combine(string name, Gcm a, Gcm b) => Combine(name, new[] { a, b });

        private static Mesh Combine(string name, params Gcm[] parts)
        {
            Mesh mesh = new Mesh { name = name };
            int count = parts.Sum(p => p.Positions.Length);
            if (count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = parts.SelectMany(p => p.Positions).ToArray();
            mesh.normals = parts.SelectMany(p => p.Normals).ToArray();
            mesh.uv = parts.SelectMany(p => p.Uvs).ToArray();
            mesh.subMeshCount = parts.Length;
            int offset = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                int start = offset;
                mesh.SetTriangles(parts[i].Indices.Select(x => x + start).ToArray(), i);
                offset += parts[i].Positions.Length;
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
