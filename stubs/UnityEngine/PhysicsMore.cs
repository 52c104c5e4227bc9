// Stand-in for the Unity engine's physics, the parts the animals use: a collider's world box, a rigid body's mass and push, gravity, sphere overlaps without trigger choice, and a capsule check.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider
    {
        // The box around the collider in world space.
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector3 Scaled(Vector3 size) => new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z));
                switch (this)
                {
                    case BoxCollider box: return new Bounds(transform.TransformPoint(box.center), Scaled(box.size));
                    case SphereCollider sphere: return new Bounds(transform.TransformPoint(sphere.center), Scaled(Vector3.one * sphere.radius * 2f));
                    case CapsuleCollider capsule:
                        Vector3 size = Vector3.one * capsule.radius * 2f;
                        size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2f);
                        return new Bounds(transform.TransformPoint(capsule.center), Scaled(size));
                    default: return new Bounds(transform.position, Vector3.zero);
                }
            }
        }
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    // Holds what is set on it; the stand-in does not simulate the body.
    public partial class Rigidbody
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 angularVelocity;
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += mode switch
        {
            ForceMode.VelocityChange => force,
            ForceMode.Impulse => force / mass,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            _ => force * Time.fixedDeltaTime / mass,
        };
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.Closest(position), position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        // Whether any collider lies within the radius of the segment, checked at points along it.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsuleNonAlloc(start, end, radius, new Collider[1], layerMask, queryTriggerInteraction) > 0;
    }
}
