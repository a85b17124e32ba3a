// Stands in for the Unity engine's physics (UnityEngine): rays and overlap tests against the box
// colliders of active objects; bodies and joints only hold their values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger, enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        // The signs of corner i of a box, from its three low bits.
        internal static Vector3 Corner(int i) => new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

        internal IEnumerable<Vector3> Corners() => Enumerable.Range(0, 8).Select(i => transform.TransformPoint(center + Vector3.Scale(size / 2f, Corner(i))));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct JointLimits { public float min, max; }

    public class Joint : Component
    {
        public Vector3 anchor, axis = Vector3.right;
        public Rigidbody connectedBody;
    }

    public class HingeJoint : Joint
    {
        public bool useLimits;
        public JointLimits limits;
    }

    public static class Physics
    {
        /// <summary>
        /// Only box colliders are ever queried here, so a ray or overlap never finds any other
        /// collider kind, unlike Unity, which tests every collider type.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(QueryTriggerInteraction q) =>
            Object.all.OfType<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        /// <summary>
        /// This stub does nothing, unlike Unity, which pushes transform changes to the physics
        /// scene; queries here read each transform directly.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        /// <summary>
        /// The layerMask argument is ignored here, so every layer is hit, unlike Unity, which skips
        /// colliders whose layer is outside the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            hit.distance = float.MaxValue;
            var dir = direction.normalized;
            foreach (var c in Boxes(q))
            {
                // In the box's own space the ray meets each pair of faces between near and far.
                var t = c.transform;
                Vector3 o = t.InverseTransformPoint(origin) - c.center, d = t.InverseTransformVector(dir), e = c.size / 2f;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                var n = Vector3.zero;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, ei = i == 0 ? e.x : i == 1 ? e.y : e.z;
                    if (Mathf.Abs(di) < 1e-9f) { miss = Mathf.Abs(oi) > ei; continue; }
                    float a = (-ei - oi) / di, b = (ei - oi) / di;
                    if (a > b) (a, b) = (b, a);
                    if (a > near) { near = a; n = i == 0 ? new Vector3(-Mathf.Sign(di), 0, 0) : i == 1 ? new Vector3(0, -Mathf.Sign(di), 0) : new Vector3(0, 0, -Mathf.Sign(di)); }
                    far = Mathf.Min(far, b);
                }
                // A box that the ray starts inside is not hit.
                if (miss || near > far || near < 0f || near > maxDistance || near >= hit.distance) continue;
                var s = t.lossyScale;
                hit = new RaycastHit
                {
                    point = origin + dir * near, distance = near, collider = c,
                    normal = t.TransformDirection(new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized,
                };
            }
            return hit.collider;
        }

        // World-aligned bounds of the query box against those of each collider.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Bounds Around(IEnumerable<Vector3> ps)
            {
                var b = new Bounds(ps.First(), Vector3.zero);
                foreach (var p in ps) b.Encapsulate(p);
                return b;
            }
            var query = Around(Enumerable.Range(0, 8).Select(i => center + orientation * Vector3.Scale(halfExtents, BoxCollider.Corner(i))));
            return Boxes(q).Where(c => Around(c.Corners()).Intersects(query)).ToArray<Collider>();
        }
    }
}
