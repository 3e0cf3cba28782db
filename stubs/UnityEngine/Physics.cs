// Stand-in for the Unity engine's physics (Physics queries, colliders, CharacterController,
// Rigidbody) and UnityEngine.AI's NavMeshObstacle: rays, lines, spheres and capsules are tested
// against enabled colliders' world axis-aligned boxes. Plain bodies that let the mod run here.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        const float Far = float.PositiveInfinity;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            First(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits come back sorted by distance here, while Unity's RaycastAll and SphereCastAll give
        /// them in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, Vector3.zero, false);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, Vector3.one * radius, true);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            First(CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        // The capsule is swept as the box around it.
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            var half = (point2 - point1) / 2;
            return Cast(point1 + half, direction, maxDistance, layerMask, queryTriggerInteraction, new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) + Vector3.one * radius, true);
        }

        static bool First(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        // A ray starting inside a box does not hit it; a sweep starting inside hits at distance 0.
        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction query, Vector3 grow, bool sweep)
        {
            var d = direction.normalized;
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                .Select(c =>
                {
                    var box = c.bounds;
                    box.extents += grow;
                    if (!Slab(box, origin, d, out float t, out var n) || t > maxDistance || t < 0 && !sweep) return (RaycastHit?)null;
                    return t < 0
                        ? new RaycastHit { collider = c, normal = -d }
                        : new RaycastHit { collider = c, distance = t, normal = n, point = sweep ? c.bounds.ClosestPoint(origin + d * t) : origin + d * t };
                })
                .Where(h => h != null).Select(h => h.Value).OrderBy(h => h.distance).ToArray();
        }

        internal static bool Slab(Bounds box, Vector3 origin, Vector3 d, out float enter, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            enter = 0;
            Vector3 min = box.min, max = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / d[i], t2 = (max[i] - origin[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[i] = -Mathf.Sign(d[i]);
                }
                far = Mathf.Min(far, t2);
            }
            if (near > far || far < 0) return false;
            enter = near;
            return true;
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A plain Collider takes its box from a Renderer on the same object, or else a zero-size
        /// box at its position; Unity derives collider bounds from the collider's own shape.
        /// </summary>
        public virtual Bounds bounds => GetComponent<Renderer>() is { } r ? r.bounds : new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Physics.WorldBounds(transform, new Bounds(center, size));
    }

    // Move moves the transform, stopping a downward motion on the first collider below.
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2;
        public float radius { get; set; } = 0.5f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public override Bounds bounds => Physics.WorldBounds(transform, new Bounds(center, new Vector3(radius * 2, height, radius * 2)));

        public CollisionFlags Move(Vector3 motion)
        {
            var before = transform.position;
            var b = bounds;
            var feet = new Vector3(b.center.x, b.min.y, b.center.z);
            RaycastHit ground = default;
            isGrounded = motion.y <= 0 && Physics.Raycast(feet + Vector3.up * 0.1f, Vector3.down, out ground, 0.1f + skinWidth - motion.y, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (isGrounded) motion.y = ground.point.y - feet.y;
            transform.position += motion;
            velocity = Time.deltaTime > 0 ? (transform.position - before) / Time.deltaTime : Vector3.zero;
            // Only Below or None is ever returned; Unity also stops sideways and upward motion
            // against colliders and reports Sides and Above for it.
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    /// <summary>
    /// An empty body: nothing here moves or falls, while a Unity Rigidbody puts the object under
    /// the physics simulation with gravity and forces.
    /// </summary>
    public class Rigidbody : Component { }
}

namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}
