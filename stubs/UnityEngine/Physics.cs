// Stand-in for Unity's physics queries: colliders are their world-space bounding boxes; casts
// and overlaps test those boxes. CharacterController.Move slides over them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds => WorldBounds(LocalBox());

        // The box in local space: centre and size.
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.one);

        internal Bounds WorldBounds(Bounds local)
        {
            Transform t = transform;
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// Unity's capsule can lie along any of three axes, but this one always stands along local
        /// Y. A height below the diameter gives a cube of side 2 × radius.
        /// </summary>
        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        // Moves the transform; a wall taller than the step stops the sideways part, and the
        // highest top beneath catches a fall.
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return flags;
            }
            Transform t = transform;
            Vector3 start = t.position;
            Bounds box = bounds;
            float feet = box.min.y;
            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            if (horizontal.sqrMagnitude > 0f)
            {
                var moved = new Bounds(box.center + horizontal, box.size);
                foreach (var other in Physics.Colliders(~0, QueryTriggerInteraction.Ignore))
                {
                    if (Own(other))
                    {
                        continue;
                    }
                    Bounds ob = other.bounds;
                    // Unity slides along a wall, but here a blocking collider cancels the whole
                    // sideways move. A collider the box already overlaps does not block, so the
                    // controller can walk out of it.
                    if (ob.max.y > feet + stepOffset && ob.min.y < box.max.y && Overlaps2D(moved, ob) && !Overlaps2D(box, ob))
                    {
                        horizontal = Vector3.zero;
                        flags |= CollisionFlags.Sides;
                        break;
                    }
                }
            }
            float dy = motion.y;
            float newFeet = feet + dy;
            bool grounded = false;
            float? floor = null;
            var footprint = new Bounds(box.center + horizontal, box.size);
            foreach (var other in Physics.Colliders(~0, QueryTriggerInteraction.Ignore))
            {
                if (Own(other))
                {
                    continue;
                }
                Bounds ob = other.bounds;
                float top = ob.max.y;
                if (Overlaps2D(footprint, ob) && top <= feet + stepOffset && (floor == null || top > floor.Value))
                {
                    floor = top;
                }
            }
            // E.g. feet at 0, stepOffset 0.3, a box top at 0.2 and dy −0.1: floor is 0.2 and −0.1
            // ≤ 0.28, so the feet rise to 0.2 and Below is set. Upward motion is never stopped, so
            // Above is never set, unlike Unity.
            if (floor.HasValue && newFeet <= floor.Value + skinWidth && dy <= 0f)
            {
                newFeet = Math.Max(newFeet, floor.Value);
                grounded = true;
                flags |= CollisionFlags.Below;
            }
            t.position = start + horizontal + new Vector3(0f, newFeet - feet, 0f);
            isGrounded = grounded;
            return flags;
        }

        // The controller's own body: colliders on it and its children do not stop it.
        bool Own(Collider other) => other.transform.IsChildOf(transform);

        static bool Overlaps2D(Bounds a, Bounds b)
        {
            return a.min.x < b.max.x && a.max.x > b.min.x && a.min.z < b.max.z && a.max.z > b.min.z;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these built-in names give a bit. A layer defined in the project gives none here,
        /// unlike Unity.
        /// </summary>
        static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        // The built-in layers; every object of the stand-in sits on Default.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int index = System.Array.IndexOf(s_builtIn, n);
                if (index >= 0)
                {
                    mask |= 1 << index;
                }
            }
            return mask;
        }
    }

    public class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        // Every object sits on the default layer 0, so a mask takes them when it has bit 0.
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            if ((layerMask & 1) == 0)
            {
                yield break;
            }
            foreach (var o in EngineLoop.FindObjects(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Queries here read each transform when they run, so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (var c in Colliders(layerMask, query))
            {
                Bounds b = c.bounds;
                // Expand grows the size, so each side moves out by the radius. The sphere is thus
                // swept as a box, which reaches further at the corners than Unity's sphere.
                b.Expand(radius * 2f);
                // A cast that starts inside a collider does not report it, as in Unity.
                if (b.Contains(origin))
                {
                    continue;
                }
                if (b.IntersectRay(origin, dir, out float d) && d <= maxDistance)
                {
                    Vector3 centre = origin + dir * d;
                    hits.Add(new RaycastHit { collider = c, distance = d, point = c.bounds.ClosestPoint(centre), normal = FaceNormal(b, centre) });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min, hi = b.max;
            float[] gaps = { Math.Abs(p.x - lo.x), Math.Abs(p.x - hi.x), Math.Abs(p.y - lo.y), Math.Abs(p.y - hi.y), Math.Abs(p.z - lo.z), Math.Abs(p.z - hi.z) };
            int best = 0;
            for (int i = 1; i < 6; i++)
            {
                if (gaps[i] < gaps[best])
                {
                    best = i;
                }
            }
            switch (best)
            {
                case 0: return Vector3.left;
                case 1: return Vector3.right;
                case 2: return Vector3.down;
                case 3: return Vector3.up;
                case 4: return Vector3.back;
                default: return Vector3.forward;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.SqrDistance(position) <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Spheres along the segment, spaced by the radius.
            float length = (end - start).magnitude;
            // E.g. length 3 and radius 1 give steps 3, so spheres sit at 0, 1, 2 and 3 along the
            // segment. Unity tests the whole capsule.
            int steps = Math.Max(1, (int)Math.Ceiling(length / Math.Max(radius, 0.01f)));
            for (int i = 0; i <= steps; i++)
            {
                if (CheckSphere(Vector3.Lerp(start, end, i / (float)steps), radius, layerMask, queryTriggerInteraction))
                {
                    return true;
                }
            }
            return false;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A rotated box becomes the axis-aligned box around its corners, so it can catch
            // colliders that Unity's exact box would miss.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                box.Encapsulate(center + orientation * corner);
            }
            var list = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(box))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Unity's hit order is not fixed, but here hits come nearest first, so a short buffer
        /// keeps the nearest.
        /// </summary>
        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }
    }
}
