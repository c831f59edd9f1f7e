// Stand-in for Unity's physics (UnityEngine): colliders are tested by their world bounds; rays and swept
// spheres hit enabled colliders on the layers in the mask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Vector3 LocalSize => Vector3.one;
        internal Vector3 localCenter;   // where the shape sits on its object
        public Bounds bounds => transform.WorldBounds(new Bounds(localCenter, LocalSize));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get => localCenter; set => localCenter = value; }
        internal override Vector3 LocalSize => size;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The sphere becomes a box that the transform scales on each axis separately. Unity keeps
        /// a sphere and scales its radius by the largest axis of the scale.
        /// </summary>
        internal override Vector3 LocalSize => Vector3.one * radius * 2f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Environment", "Gib", "Limb", "BigCorpse", "EnemyTrigger", "AlwaysOnTop", "Projectile", "Invisible",
            "Armor", "Outdoors", "", "", "", "", "", "", "EnemyTrigger2", "", "", "", "", "", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (Slab(origin, dir, b, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t - n * radius, normal = n });
            }
            return hits.ToArray();
        }

        // Ray against a box: the entry distance and the face it enters through (0 when it starts inside).
        static bool Slab(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo || o[i] > hi) { t = 0f; return false; }
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; normal = Vector3.zero; normal[i] = d[i] > 0f ? -1f : 1f; }
                far = Mathf.Min(far, t2);
            }
            // A ray or sweep that starts inside a box counts here as a hit at distance 0 with a
            // zero normal. Unity's Raycast and SphereCast do not report colliders that contain or
            // overlap their origin.
            t = Mathf.Max(near, 0f);
            return near <= far && far >= 0f;
        }
    }
}
