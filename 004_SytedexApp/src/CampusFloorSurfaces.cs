/*
 * Finds thin, unrotated, box-collided floor slabs and removes from each slab's visible geometry
 * the parts that a coplanar, higher-ranked slab already covers. Repair gathers the candidates into
 * Surface records and sorts them. It then uses Subtract to cut the full footprint of each earlier
 * record out of every later one. Any slab whose piece list changed gets a new child mesh from
 * ReplaceVisibleMesh, and its own renderer is disabled. Collider bounds drive every decision, and
 * the colliders are never altered. Generated meshes are kept in _meshes and destroyed with the
 * component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>
    /// Keeps coplanar walkable slabs one layer thick in render space while
    /// leaving their colliders untouched. Slabs are ranked by name; a slab
    /// loses the parts covered by coplanar slabs ranked before it, and its
    /// renderer is replaced by a child mesh of the remaining pieces.
    /// </summary>
    public sealed class CampusFloorSurfaces : MonoBehaviour
    {
        /// <summary>
        /// One candidate slab. Footprint is its XZ extent, with the Rect's y holding world z.
        /// Pieces are the parts of that footprint still visible, and they start as the whole
        /// footprint.
        /// </summary>
        private sealed class Surface
        {
            public MeshRenderer Renderer;
            public MeshFilter Filter;
            public Bounds Bounds;
            public Rect Footprint;
            public List<Rect> Pieces;
        }

        /// <summary>
        /// Meshes created by ReplaceVisibleMesh. They are owned here and released in OnDestroy.
        /// </summary>
        private readonly List<Mesh> _meshes = new();
        /// <summary>
        /// These counters are never reset, so a second Repair call adds to the first call's totals.
        /// </summary>
        public int RepairedSurfaces { get; private set; }
        public int OverlapPairs { get; private set; }

        public static void EnsureInstalled()
        {
            // Returns if an active instance already exists, so repeated calls do not repair twice.
            // Otherwise it creates a host object and repairs at once.
            if (FindFirstObjectByType<CampusFloorSurfaces>() != null) return;
            var root = new GameObject("Campus Floor Surfaces");
            root.AddComponent<CampusFloorSurfaces>().Repair();
        }

        private static bool IsSlab(string name) =>
            name.EndsWith(" Floor", StringComparison.Ordinal)
            || name.EndsWith("Learning Promenade", StringComparison.Ordinal);

        /// <summary>
        /// Checks run in order, and string.Contains is ordinal and case-sensitive, so only
        /// lowercase "connector" matches and beats every later test. Unmatched names get 3 and are
        /// sorted first, so they win overlaps. Connectors get 0 and lose area to every other
        /// coplanar kind.
        /// </summary>
        private static int Priority(string name)
        {
            if (name.Contains("connector")) return 0;
            if (name.Contains("Promenade") || name.Contains("promenade")) return 1;
            return name.Contains("Corridor") ? 2 : 3;
        }


        public void Repair()
        {
            // Collider.bounds is read below, so pending transform changes are pushed to physics
            // first. Without this, bounds could still reflect old positions.
            Physics.SyncTransforms();
            var surfaces = new List<Surface>();
            foreach (var collider in FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                var renderer = collider.GetComponent<MeshRenderer>();
                var filter = collider.GetComponent<MeshFilter>();
                // Footprints are treated as axis-aligned rectangles. Anything rotated beyond 0.01
                // degrees is therefore skipped, as is anything hidden, disabled, a trigger or
                // without a mesh.
                if (!IsSlab(collider.name) || renderer == null || !renderer.enabled
                    || filter?.sharedMesh == null || collider.isTrigger || !collider.enabled
                    || Quaternion.Angle(collider.transform.rotation, Quaternion.identity) > 0.01f)
                    continue;
                var b = collider.bounds;
                // Keeps only plates at most 0.30 tall and at least 0.30 across in both x and z.
                if (b.size.y > 0.30f || b.size.x < 0.30f || b.size.z < 0.30f) continue;
                var footprint = Rect.MinMaxRect(b.min.x, b.min.z, b.max.x, b.max.z);
                surfaces.Add(new Surface
                {
                    Renderer = renderer,
                    Filter = filter,
                    Bounds = b,
                    Footprint = footprint,
                    Pieces = new List<Rect> { footprint },
                });
            }
            // Sorts higher priority first (3, 2, 1, 0), then by ordinal name. This makes the order
            // fixed even though FindObjectsByType returns colliders unsorted.
            surfaces = surfaces
                .OrderByDescending(s => Priority(s.Renderer.name))
                .ThenBy(s => s.Renderer.name, StringComparer.Ordinal)
                .ToList();

            // Each slab is compared with every slab ranked ahead of it. The upper slab's full
            // footprint is subtracted, not just its remaining pieces, so a slab under two higher
            // slabs loses both areas.
            for (var index = 0; index < surfaces.Count; index++)
            {
                var lower = surfaces[index];
                for (var highIndex = 0; highIndex < index; highIndex++)
                {
                    var upper = surfaces[highIndex];
                    // 2 mm paint separation belongs to lots; larger gaps are steps.
                    if (Mathf.Abs(lower.Bounds.max.y - upper.Bounds.max.y) > 0.002f) continue;
                    if (!Overlaps(lower.Footprint, upper.Footprint)) continue;
                    OverlapPairs++;
                    lower.Pieces = lower.Pieces
                        .SelectMany(piece => Subtract(piece, upper.Footprint))
                        .ToList();
                }

                // A single piece equal to the footprint means nothing was cut. With zero pieces,
                // meaning fully covered, the slab still goes through replacement: it gets an empty
                // child mesh and its original renderer is disabled.
                if (lower.Pieces.Count != 1 || lower.Pieces[0] != lower.Footprint)
                {
                    ReplaceVisibleMesh(lower);
                    RepairedSurfaces++;
                }
            }
            Debug.Log($"[Sytedex][Floors] repaired={RepairedSurfaces}; coplanarPairsRemoved={OverlapPairs}; collisionUnchanged=true");
        }

        /// <summary>
        /// Both axes need an overlap longer than 1e-4, so slabs that merely share an edge or corner
        /// do not count as overlapping.
        /// </summary>
        public static bool Overlaps(Rect a, Rect b) =>
            Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > 1.0e-4f
            && Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > 1.0e-4f;

        /// <summary>
        /// Splits source minus cut into at most four non-overlapping rectangles: full-height strips
        /// left and right of the cut, then strips below and above it within the cut's x span. For
        /// example, source (0,0)-(10,10) with cut (4,-2)-(6,3) gives left 4, right 6, bottom 0 and
        /// top 3. That yields (0,0)-(4,10), (6,0)-(10,10) and (4,3)-(6,10). A cut covering the
        /// whole source yields nothing.
        /// </summary>
        public static IEnumerable<Rect> Subtract(Rect source, Rect cut)
        {
            if (!Overlaps(source, cut)) { yield return source; yield break; }
            var left = Mathf.Max(source.xMin, cut.xMin);
            var right = Mathf.Min(source.xMax, cut.xMax);
            var bottom = Mathf.Max(source.yMin, cut.yMin);
            var top = Mathf.Min(source.yMax, cut.yMax);
            if (left > source.xMin) yield return Rect.MinMaxRect(source.xMin, source.yMin, left, source.yMax);
            if (right < source.xMax) yield return Rect.MinMaxRect(right, source.yMin, source.xMax, source.yMax);
            if (bottom > source.yMin) yield return Rect.MinMaxRect(left, source.yMin, right, bottom);
            if (top < source.yMax) yield return Rect.MinMaxRect(left, top, right, source.yMax);
        }

        /// <summary>
        /// Each piece becomes a closed box spanning the slab's full bounds height, built from six
        /// quads: 24 vertices and 12 triangles.
        /// </summary>
        private void ReplaceVisibleMesh(Surface surface)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();

            // Adds one quad as triangles (0,1,2) and (0,2,3). The world corners are converted to
            // the renderer's local space, because the child created below sits at that local
            // origin. U spans the footprint's x. V spans the footprint's z on the top face and the
            // bounds height on every other face.
            void Face(Vector3 a, Vector3 v, Vector3 y, Vector3 z, bool top)
            {
                int start = vertices.Count;
                foreach (var p in new[] { a, v, y, z })
                {
                    vertices.Add(surface.Renderer.transform.InverseTransformPoint(p));
                    uv.Add(new Vector2(
                        (p.x - surface.Footprint.xMin) / surface.Footprint.width,
                        top ? (p.z - surface.Footprint.yMin) / surface.Footprint.height
                            : (p.y - surface.Bounds.min.y) / surface.Bounds.size.y));
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            foreach (var p in surface.Pieces)
            {
                float top = surface.Bounds.max.y, bottom = surface.Bounds.min.y;
                var a = new Vector3(p.xMin, top, p.yMin);
                var b = new Vector3(p.xMin, top, p.yMax);
                var c = new Vector3(p.xMax, top, p.yMax);
                var d = new Vector3(p.xMax, top, p.yMin);
                Face(a, b, c, d, true);
                var e = new Vector3(a.x, bottom, a.z);
                var f = new Vector3(b.x, bottom, b.z);
                var g = new Vector3(c.x, bottom, c.z);
                var h = new Vector3(d.x, bottom, d.z);
                Face(e, h, g, f, false);
                Face(e, f, b, a, false);
                Face(f, g, c, b, false);
                Face(g, h, d, c, false);
                Face(h, e, a, d, false);
            }

            var exact = new Mesh { name = surface.Renderer.name + " exclusive surface" };
            exact.SetVertices(vertices);
            exact.SetUVs(0, uv);
            exact.SetTriangles(triangles, 0);
            exact.RecalculateNormals();
            exact.RecalculateTangents();
            exact.RecalculateBounds();
            // Kept so OnDestroy can release it, since nothing else owns the mesh.
            _meshes.Add(exact);

            var piece = new GameObject(surface.Renderer.name + " visible surface");
            // Passing false gives the child an identity local transform, which matches the
            // renderer-local vertices.
            piece.transform.SetParent(surface.Renderer.transform, false);
            piece.AddComponent<MeshFilter>().sharedMesh = exact;
            var renderer = piece.AddComponent<MeshRenderer>();
            // Materials, shadow settings and the per-renderer property block are copied, so the
            // replacement renders like the original.
            renderer.sharedMaterials = surface.Renderer.sharedMaterials;
            renderer.shadowCastingMode = surface.Renderer.shadowCastingMode;
            renderer.receiveShadows = surface.Renderer.receiveShadows;
            var properties = new MaterialPropertyBlock();
            surface.Renderer.GetPropertyBlock(properties);
            renderer.SetPropertyBlock(properties);
            // Only the original renderer is hidden. Its collider and mesh stay in place, so
            // collisions still use the whole slab.
            surface.Renderer.enabled = false;
        }

        private void OnDestroy()
        {
            // Only the generated meshes are destroyed. Child objects and disabled renderers are
            // left as they are.
            foreach (var mesh in _meshes)
                Destroy(mesh);
        }
    }
}
