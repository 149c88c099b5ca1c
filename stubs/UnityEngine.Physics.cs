// Stands in for UnityEngine's physics queries and UnityEngine.AI here; it is not Unity. The level is
// axis-aligned box colliders; rays, sphere casts and overlaps are computed against them for real.
// There is no baked navmesh: a level's upward faces are taken as walkable.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        /// <summary>
        /// This stub looks only on the collider's own GameObject, whereas Unity also finds a
        /// Rigidbody on a parent.
        /// </summary>
        public Rigidbody attachedRigidbody => gameObject.GetComponent<Rigidbody>();
    }

    /// <summary>An axis-aligned box centred on its transform's position.</summary>
    public class BoxCollider : Collider
    {
        /// <summary>
        /// This stub ignores the transform's rotation and localScale, whereas Unity turns and
        /// scales the box with its transform.
        /// </summary>
        public Vector3 size { get; set; } = new(1, 1, 1);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class LayerMask
    {
        public static string LayerToName(int layer) => layer switch
        {
            0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => ""
        };
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new();

        static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Colliders)
                if (c is BoxCollider b && (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return b;
        }

        /// <summary>Where a ray enters the box grown by r; false when it starts inside or misses.</summary>
        static bool Enter(BoxCollider b, float r, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            var c = b.transform.position;
            // Growing the box by r keeps its edges and corners square, so a sphere cast near an
            // edge hits sooner than Unity's rounded sweep would.
            var half = b.size * 0.5f + new Vector3(r, r, r);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            dist = 0; normal = default;
            for (int i = 0; i < 3; i++)
            {
                float lo = c[i] - half[i], hi = c[i] + half[i];
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] <= lo || o[i] >= hi) return false;
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
            }
            if (axis < 0 || tMin > tMax || tMin < 0) return false;
            dist = tMin;
            normal[axis] = d[axis] > 0 ? -1 : 1;
            return true;
        }

        static bool Cast(Vector3 o, Vector3 d, float r, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = default;
            d = d.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var b in Boxes(mask, q))
            {
                if (!Enter(b, r, o, d, out float t, out var n) || t > best) continue;
                best = t;
                found = true;
                hit = new RaycastHit { point = o + d * t - n * r, normal = n, distance = t, collider = b };
            }
            return found;
        }

        /// <summary>The nearest box hit along the ray; a box the ray starts in is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(origin, direction, 0, out hit, maxDistance, layerMask, q);

        /// <summary>The ray against each box grown by the radius; a box the sphere overlaps at the start is not reported.</summary>
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (var b in Boxes(layerMask, q))
            {
                if (Touches(b, ray.origin, radius) || !Enter(b, radius, ray.origin, ray.direction, out float t, out var n) || t > best) continue;
                best = t;
                found = true;
                hit = new RaycastHit { point = ray.origin + ray.direction * t - n * radius, normal = n, distance = t, collider = b };
            }
            return found;
        }

        static bool Touches(BoxCollider b, Vector3 p, float r)
        {
            var c = b.transform.position;
            var half = b.size * 0.5f;
            float d2 = 0;
            for (int i = 0; i < 3; i++)
            {
                float e = Mathf.Max(Mathf.Abs(p[i] - c[i]) - half[i], 0);
                d2 += e * e;
            }
            return d2 <= r * r;
        }

        public static int OverlapSphereNonAlloc(Vector3 p, float r, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var b in Boxes(layerMask, q))
                if (n < results.Length && Touches(b, p, r)) results[n++] = b;
            return n;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        public Il2CppStructArray<Vector3> corners { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The first upward face straight below, from maxDistance above p to maxDistance below it.</summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Physics.Raycast(p + Vector3.up * maxDistance, Vector3.down, out var h, 2 * maxDistance, ~0, QueryTriggerInteraction.Ignore)
                || h.normal.y <= 0) return false;
            hit = new NavMeshHit { position = h.point };
            return true;
        }

        /// <summary>The straight path.</summary>
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { from, to };
            return true;
        }
    }
}
