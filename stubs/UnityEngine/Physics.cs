// Stand-in for Unity's physics: colliders keep their shapes and answer bounds from their transforms; Rigidbody keeps what is set; queries test the scene's enabled colliders by their bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct LayerMask
    {
        // The fixed layer table of the host's scene.
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "item", "character",
            "piece", "terrain", "character_net", "character_ghost", "hitbox", "character_noenv", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "",
        };
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);
        public Bounds bounds => Physics.WorldBounds(transform, LocalBounds);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        /// <summary>
        /// Hits are tested against the world bounding box rather than the collider's shape, and the
        /// normal is always the reversed ray direction. Unity uses the real surface for both.
        /// ClosestPoint above also answers from the box.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !bounds.IntersectRay(ray, out var d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, point = ray.GetPoint(d), normal = -ray.direction };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// Velocity changes at once and nothing ever moves the body by it, unlike Unity, which
        /// applies forces during the physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += mode switch
            {
                ForceMode.Force => force * Time.fixedDeltaTime / mass,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            if (t is null) return local;
            var m = t.localToWorldMatrix; var c = local.center; var e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToArray())
                    if (c is Collider col && col.enabled && !col.m_destroyed && (!col.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)))
                        yield return col;
            }
        }

        /// <summary>
        /// Each collider's bounds are grown by radius * 2, which gives a box in place of Unity's
        /// rounded sweep. A collider whose grown box holds the origin is reported at distance 0
        /// with point zero, even for plain raycasts; in Unity, a raycast misses colliders it starts
        /// inside. Results are sorted nearest first, whereas Unity's RaycastAll order is not
        /// guaranteed.
        /// </summary>
        static RaycastHit[] Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var col in Colliders(layerMask, q))
            {
                var b = col.bounds; b.Expand(radius * 2f);
                if (b.Contains(origin)) { hits.Add(new RaycastHit { m_Collider = col, distance = 0, point = Vector3.zero, normal = -ray.direction }); continue; }
                if (b.IntersectRay(ray, out var d) && d <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = col, distance = d, point = col.bounds.ClosestPoint(ray.GetPoint(d)), normal = -ray.direction });
            }
            hits.Sort((a, c) => a.distance.CompareTo(c.distance));
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(ray.origin, 0, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Sweep(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Length > 0 ? h[0] : default; return h.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Sweep(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Length > 0 ? h[0] : default; return h.Length > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        static int Fill<T>(T[] found, T[] results) { var n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }

        /// <summary>
        /// A collider counts when its bounding box comes within the radius, so space inside the box
        /// but outside a capsule still counts, unlike Unity, which tests the collider's shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction)) if (c.bounds.SqrDistance(position) <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
    }
}
