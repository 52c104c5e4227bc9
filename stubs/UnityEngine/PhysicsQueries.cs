// Stand-in for the Unity engine's physics, more of it: sphere and mesh colliders, rays without trigger choice and sphere overlaps into a buffer.
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Vector3 Closest(Vector3 point)
        {
            Vector3 c = transform.TransformPoint(center), away = point - c;
            return away.magnitude <= WorldRadius ? point : c + away.normalized * WorldRadius;
        }

        internal override float? Enter(Vector3 origin, Vector3 direction)
        {
            Vector3 oc = origin - transform.TransformPoint(center);
            float b = Vector3.Dot(oc, direction), c = oc.sqrMagnitude - WorldRadius * WorldRadius;
            if (c <= 0f) return 0f;
            float disc = b * b - c;
            if (disc < 0f || b > 0f) return null;
            return -b - Mathf.Sqrt(disc);
        }
    }

    // Counts at its object's position, as the capsule does.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public static partial class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // Fills results with the colliders that reach within the radius; returns how many.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
    }
}
