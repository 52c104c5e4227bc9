// Stand-in for the Unity engine's physics: colliders (boxes, capsules at their position), rigid bodies, layers, and ray and overlap queries over the colliders by position. Nothing is simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The point of this collider nearest to the given one (the point itself if inside).
        internal virtual Vector3 Closest(Vector3 point) => transform.position;
        // Where a ray enters this collider, as a distance along it; null if it misses.
        internal virtual float? Enter(Vector3 origin, Vector3 direction) => null;
    }

    // A box in the object's space, scaled and turned with it.
    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Vector3 Closest(Vector3 point)
        {
            var box = new Bounds(center, size);
            return transform.TransformPoint(box.ClosestPoint(transform.InverseTransformPoint(point)));
        }

        internal override float? Enter(Vector3 origin, Vector3 direction)
        {
            Vector3 from = transform.InverseTransformPoint(origin);
            Vector3 to = transform.InverseTransformPoint(origin + direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float near = 0f, far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = from[axis], d = to[axis] - from[axis];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < min[axis] || o > max[axis]) return null;
                    continue;
                }
                float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return null;
            }
            // The ray's parameter counts whole directions; the direction is a unit vector, so this is the distance.
            return near;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction = 1;
    }

    public partial class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
    }

    // Levels of detail of a model; nothing is drawn, so it only stands on the object.
    public partial class LODGroup : Component { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[9] = "character";
            names[10] = "piece";
            names[11] = "terrain";
            names[15] = "static_solid";
            names[16] = "Default_small";
            names[28] = "vehicle";
        }

        // A name the game doesn't fix gets the first free layer.
        public static int NameToLayer(string layerName)
        {
            int layer = Array.IndexOf(names, layerName);
            if (layer < 0 && (layer = Array.IndexOf(names, null)) >= 0) names[layer] = layerName;
            return layer;
        }

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public static partial class Physics
    {
        static Collider[] Candidates(int layerMask, QueryTriggerInteraction triggers) => Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
            .ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                float? at = collider.Enter(origin, unit);
                if (at == null || at.Value > best) continue;
                best = at.Value;
                found = true;
                hitInfo = new RaycastHit { point = origin + unit * best, distance = best, collider = collider };
            }
            return found;
        }

        // The active colliders on the masked layers that reach within the radius of the position.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Candidates(layerMask, QueryTriggerInteraction.UseGlobal).Where(c => Vector3.Distance(c.Closest(position), position) <= radius).ToArray();

        // Colliders within radius of the segment from point0 to point1, checked at points along it.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                bool touches = Enumerable.Range(0, 9).Select(i => Vector3.Lerp(point0, point1, i / 8f))
                    .Any(p => Vector3.Distance(collider.Closest(p), p) <= radius);
                if (touches) results[count++] = collider;
            }
            return count;
        }

        // Transforms moved in code reach the physics at once; the queries here always read the transforms.
        public static void SyncTransforms() { }
    }
}
