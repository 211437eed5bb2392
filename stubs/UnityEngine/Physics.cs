// Stand-in for UnityEngine's physics queries: colliders, Rigidbody/Joint markers and Physics.RaycastAll against box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { var mf = GetComponent<MeshFilter>(); return Renderer.WorldBox(transform, mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one)); } }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Renderer.WorldBox(transform, new Bounds(center, size));
    }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public class Joint : Component { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) => RaycastAll(origin, direction, float.PositiveInfinity);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        // Hits every enabled BoxCollider on a live active object whose box the ray enters within maxDistance (sorted by distance).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            if (direction == Vector3.zero) return hits.ToArray();
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            // Only BoxCollider components are tested in this stub, so MeshCollider and plain
            // Collider objects are never hit, unlike Unity, which raycasts against every collider
            // type.
            foreach (var box in Engine.objects.OfType<BoxCollider>())
            {
                if (box.destroyed || !box.enabled || box.gameObject == null || !box.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && !triggers)) continue;
                if (HitBox(box, origin, direction, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = box, point = origin + direction * t, distance = t });
            }
            // Hits come back sorted by distance in this stub, while Unity's RaycastAll returns
            // them in no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        // Slab test in the collider's own space; the ray parameter stays in world metres because the map is affine.
        static bool HitBox(BoxCollider box, Vector3 origin, Vector3 dir, out float enter)
        {
            enter = 0f;
            var tr = box.transform;
            Vector3 s = tr.lossyScale;
            if (s.x == 0 || s.y == 0 || s.z == 0) return false;
            var inv = Quaternion.Inverse(tr.rotation);
            Vector3 o = inv * (origin - tr.position), d = inv * dir;
            o = new Vector3(o.x / s.x, o.y / s.y, o.z / s.z) - box.center;
            d = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            Vector3 half = box.size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = Math.Abs(i == 0 ? half.x : i == 1 ? half.y : half.z);
                if (Math.Abs(di) < 1e-12f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                tMin = Math.Max(tMin, t1); tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            // A ray that starts inside a collider does not hit it, as in Unity.
            if (tMin < 0f) return false;
            enter = tMin;
            return true;
        }
    }
}
