// Stand-in for the Unity engine's physics: colliders (by their world box, rotation left out), rigidbodies, layers by name, rays and sphere queries over the colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The box in the world the collider fills, from its shape, place and scale.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal Bounds Box(Vector3 center, Vector3 size)
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)))));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction = 1;
        public override Bounds bounds => Box(center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
    }

    public class Rigidbody : Component { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh != null ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    // Layers get their numbers by name, in the order first asked for.
    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default" };

        public static int NameToLayer(string layerName)
        {
            if (!names.Contains(layerName) && names.Count < 32) names.Add(layerName);
            return names.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    // Queries over the live, enabled, solid colliders of active objects.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        static Collider[] Live(int layerMask) => Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && !c.isTrigger && (layerMask & (1 << c.gameObject.layer)) != 0).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask);

        // The nearest collider the ray enters within maxDistance; a ray starting inside a box hits it at once.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            foreach (Collider collider in Live(layerMask))
            {
                if (!Enter(collider.bounds, origin, dir, out float t, out Vector3 normal) || t > best) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = collider };
            }
            return hitInfo.collider != null;
        }

        // Slab test: where the ray enters the box and through which face.
        static bool Enter(Bounds box, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float near = 0f, far = float.PositiveInfinity;
            normal = -d;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = o[axis], da = d[axis], lo = box.min[axis], hi = box.max[axis];
                t = 0f;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < lo || oa > hi) return false;
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[axis] = da > 0f ? -1f : 1f;
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            t = near;
            return true;
        }

        // The active colliders on the masked layers whose object stands within the radius (a collider counts at its object's position).
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                && Vector3.Distance(c.transform.position, position) <= radius).ToArray();

        // Fills results with the colliders whose box the sphere touches; returns how many.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int count = 0;
            foreach (Collider collider in Live(layerMask))
            {
                if (count == results.Length) break;
                Bounds box = collider.bounds;
                Vector3 closest = Vector3.Max(box.min, Vector3.Min(box.max, position));
                if ((closest - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }
    }
}
