using UnityEngine;

namespace GC.Shared
{
    // Stand-in until the model loader Gcm (issue 8) is merged: no model files ship, so Read finds none.
    public sealed class Gcm
    {
        public Vector3[] Positions = new Vector3[0];
        public Vector3[] Normals = new Vector3[0];
        public Vector2[] Uvs = new Vector2[0];
        public int[] Indices = new int[0];

        public static Gcm Read(string file) => null;

        public Mesh ToMesh(string name) => new Mesh { name = name, vertices = Positions, normals = Normals, uv = Uvs, triangles = Indices };

        public static Mesh Combine(string name, Gcm a, Gcm b) => a.ToMesh(name);
    }
}
