/*
 * Builds a far-off backdrop once, when EnsureInstalled first runs: noise-shaped mountain rings, a
 * ground apron, seeded city blocks, a coastal park with groves and courtyard houses, and palms.
 * Each layer is gathered into a Geometry buffer and handed to Bake, which turns it into one
 * unlit-looking, shadowless mesh with its own tinted material under this object. Bake also records
 * every mesh and material in _owned, and registers the two palm meshes for wind. Afterwards
 * LateUpdate keeps game cameras' far plane long enough and sways the palm vertices, and OnDestroy
 * restores the skybox and frees what was created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>
    /// Distant horizon only: coastal park, mountain ridges, and downtown
    /// masses. It has no collider and no interaction path.
    /// </summary>
    public sealed class CampusHorizon : MonoBehaviour
    {
        /// <summary>
        /// Every mesh, material and sky copy created here, so OnDestroy can free them; child
        /// GameObjects go away with this object itself.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        /// <summary>
        /// The scene's skybox before tinting, put back on destroy; stays null when the scene had no
        /// skybox.
        /// </summary>
        private Material _originalSky;
        /// <summary>
        /// Palm meshes whose vertices LateUpdate rewrites; filled by Bake only for names starting
        /// with "Palm ".
        /// </summary>
        private readonly List<WindMesh> _wind = new List<WindMesh>();
        /// <summary>
        /// Unscaled time of the next camera far-plane pass, one second apart.
        /// </summary>
        private float _nextCameraCheck;
        /// <summary>
        /// Scaled time of the next wind pass, so vertices are rewritten at most every 0.05 s.
        /// </summary>
        private float _nextWind;
        /// <summary>
        /// These counters only report what was built or updated; Build sums them into its log line
        /// and nothing else reads them here.
        /// </summary>
        public int PavilionCount { get; private set; }
        public int GroveCount { get; private set; }
        public int PalmCount { get; private set; }
        public int BuildingCount { get; private set; }
        public int TriangleCount { get; private set; }
        public int BatchCount { get; private set; }
        public int WindUpdateCount { get; private set; }

        /// <summary>
        /// Installs at most one horizon: if any CampusHorizon already exists, nothing is built, so
        /// repeated calls are harmless.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (FindFirstObjectByType<CampusHorizon>() != null) return;
            new GameObject("Distant city and mountain horizon").AddComponent<CampusHorizon>().Build();
        }

        /// <summary>
        /// Maps a radius, a compass angle in degrees and a height to world space around (0, y, -8):
        /// angle 0 points along +z and 90 along +x, e.g. Polar(100, 90, 2) gives (100, 2, -8).
        /// </summary>
        private static Vector3 Polar(float radius, float angle, float height)
        {
            var a = angle * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a) * radius, height, Mathf.Cos(a) * radius - 8f);
        }

        private void Build()
        {
            // Three rings, far to near; the seeds only shift the Perlin sample so each ridge has a
            // different outline.
            Ridge("Far blue peaks", 410f, 145f, new Color(.52f, .65f, .73f), 7);
            Ridge("Middle slate ridge", 280f, 88f, new Color(.48f, .58f, .61f), 23);
            Ridge("Golden coastal foothills", 195f, 36f, new Color(.67f, .57f, .37f), 41);

            var ground = new Geometry();
            // 128 sectors of 2.8125° each form a flat annulus from radius 55 to 650, just below
            // the park bands at -1.10 and up.
            for (var i = 0; i < 128; i++)
            {
                var a0 = i * 360f / 128f;
                var a1 = (i + 1) * 360f / 128f;
                ground.Quad(Polar(55f, a0, -1.2f), Polar(650f, a0, -1.2f), Polar(650f, a1, -1.2f), Polar(55f, a1, -1.2f));
            }
            Bake("Landscape apron", ground, new Color(.54f, .53f, .37f));

            // Several downtown and coastal masses, packed into thousands of
            // triangles instead of one GameObject per source building.
            var masses = new[] { new Geometry(), new Geometry(), new Geometry() };
            var trim = new Geometry();
            var roofs = new Geometry();
            // A fixed seed, so the city layout and heights come out the same on every run.
            var random = new System.Random(60906);
            float[] clusters = { 28f, 116f, 211f, 303f };
            // Four clusters of 11 buildings give BuildingCount 44; within a cluster b runs 0..10,
            // so angles span the centre ±16.5° in 3.3° steps and radius cycles 122, 135, 148.
            for (var cluster = 0; cluster < clusters.Length; cluster++)
            {
                for (var b = 0; b < 11; b++)
                {
                    var a = clusters[cluster] + (b - 5) * 3.3f;
                    var radius = 122f + (b % 3) * 13f;
                    // The middle building (b == 5) gets 17 extra units, making it the tallest in
                    // its cluster in most draws, and later a thin spire.
                    var height = 13f + (float)random.NextDouble() * 23f + (b == 5 ? 17f : 0f);
                    var width = 6f + (float)random.NextDouble() * 5f;
                    var depth = 7f + (float)random.NextDouble() * 5f;
                    // Boxes are centred at half height minus 1, so their bases sit at y = -1, near
                    // the ground apron.
                    var center = Polar(radius, a, height * .5f - 1f);
                    var rot = Quaternion.Euler(0, a, 0);
                    // b % 3 spreads buildings over the three coloured mass buffers, so each colour
                    // costs one mesh.
                    masses[b % 3].Box(center, new Vector3(width, height, depth), rot);
                    roofs.Box(center + Vector3.up * (height * .5f + 1f), new Vector3(width * .69f, 2f, depth * .73f), rot);
                    // One pair of thin bands per 3.6-unit floor, on the front and one side face,
                    // offset .045 so they sit just outside the wall; e.g. height 20 gives floors
                    // 3, 6.6, 10.2, 13.8 and 17.4, ten trim boxes.
                    for (var floor = 3f; floor < height - 2f; floor += 3.6f)
                    {
                        trim.Box(Polar(radius, a, floor - 1f) + rot * new Vector3(0, 0, -depth * .5f - .045f), new Vector3(width * .8f, .8f, .09f), rot);
                        trim.Box(Polar(radius, a, floor - 1f) + rot * new Vector3(-width * .5f - .045f, 0, 0), new Vector3(.09f, .8f, depth * .78f), rot);
                    }
                    if (b == 5) roofs.Box(Polar(radius, a, height + 4f), new Vector3(.4f, 6f, .4f), rot);
                    BuildingCount++;
                }
            }
            Bake("Ivory city blocks", masses[0], new Color(.76f, .74f, .64f));
            Bake("Blue city blocks", masses[1], new Color(.51f, .65f, .68f));
            Bake("Warm city blocks", masses[2], new Color(.77f, .63f, .47f));
            Bake("Skyline glass bands", trim, new Color(.24f, .40f, .46f));
            Bake("Setback rooftops", roofs, new Color(.43f, .53f, .54f));

            CoastalPark();
            Palms();

            // Sky tinting is skipped entirely when the scene has no skybox, which also leaves
            // _originalSky null for OnDestroy.
            if (RenderSettings.skybox != null)
            {
                // The skybox is copied before tinting so the shared skybox asset is not modified;
                // the copy is freed on destroy, after the original is put back.
                _originalSky = RenderSettings.skybox;
                var sky = new Material(RenderSettings.skybox);
                sky.name = "California coastal sky";
                // HasProperty guards let any skybox shader through; unknown properties are simply
                // not tinted.
                if (sky.HasProperty("_SkyTint")) sky.SetColor("_SkyTint", new Color(.48f, .62f, .73f));
                if (sky.HasProperty("_GroundColor")) sky.SetColor("_GroundColor", new Color(.68f, .62f, .47f));
                RenderSettings.skybox = sky;
                _owned.Add(sky);
            }
            // Run once here so the new geometry is in range immediately, before LateUpdate's first
            // one-second check.
            UpdateCameras();
            Debug.Log($"[Sytedex][Horizon] READY buildings={BuildingCount} palms={PalmCount} ridges=3 batches={BatchCount} " +
                $"triangles={TriangleCount} pavilions={PavilionCount} groves={GroveCount} colliders=0");
        }

        private void CoastalPark()
        {
            var meadow = new Geometry();
            var lawn = new Geometry();
            var gravel = new Geometry();
            var trunk = new Geometry();
            var crown = new Geometry();
            var shrub = new Geometry();
            var structure = new Geometry();
            var edge = new Geometry();
            var glass = new Geometry();

            // The long coastal promenade and aligned sand/dune bands.
            for (var i = 0; i < 120; i++)
            {
                // 120 steps of 3° close the full circle; the radius swings 67±4 in three waves
                // around it.
                var a = i * 3f;
                var nextA = (i + 1) * 3f;
                var radius = 67f + Mathf.Sin(a * Mathf.Deg2Rad * 3f) * 4f;
                var nextRadius = 67f + Mathf.Sin(nextA * Mathf.Deg2Rad * 3f) * 4f;
                lawn.Quad(Polar(radius - 1.8f, a, -1.03f), Polar(radius + 1.8f, a, -1.03f),
                    Polar(nextRadius + 1.8f, nextA, -1.03f), Polar(nextRadius - 1.8f, nextA, -1.03f));
                // Only the first 24 of every 30 segments get meadow and gravel, leaving four 18°
                // gaps where the promenade runs alone.
                if (i % 30 < 24)
                {
                    meadow.Quad(Polar(radius + 3f, a, -1.10f), Polar(94f, a, -1.10f),
                        Polar(94f, nextA, -1.10f), Polar(nextRadius + 3f, nextA, -1.10f));
                }
                // The bands sit at -1.10, -1.03 and -1.02 so meadow, promenade and gravel edge
                // stack above one another instead of sharing a plane.
                if (i % 30 < 24) gravel.Quad(Polar(radius - 2.15f, a, -1.02f), Polar(radius - 1.8f, a, -1.02f),
                    Polar(nextRadius - 1.8f, nextA, -1.02f), Polar(nextRadius - 2.15f, nextA, -1.02f));
            }

            // Grove compositions: trunk, crowns, shrubs and stones.
            for (var g = 0; g < 24; g++)
            {
                // 24 groves at 15° spacing; radius cycles 57, 65, 73, 81 and trunk height 3.4,
                // 4.1, 4.8.
                var a = g * 15f + 6f;
                var radius = 57 + (g % 4) * 8;
                var center = Polar(radius, a, -1.05f);
                var height = 3.4f + (g % 3) * .7f;
                // The 4° roll tilts each trunk slightly; the crowns are placed in world offsets,
                // not rotated with it.
                trunk.Box(center + Vector3.up * height * .5f, new Vector3(.48f, height, .48f),
                    Quaternion.Euler(0, a, 4));
                crown.Mound(center + Vector3.up * (height - 1.1f), new Vector3(3.2f, 2.8f, 2.6f));
                crown.Mound(center + new Vector3(1.8f, height - .6f, .7f), new Vector3(2.1f, 2.1f, 2f));
                for (var shrubIdx = 0; shrubIdx < 4; shrubIdx++)
                {
                    var d = center + new Vector3((shrubIdx - 1.5f) * 2.3f, 0, 3.2f);
                    shrub.Mound(d, new Vector3(1.2f, .85f, 1f));
                    gravel.Mound(d + new Vector3(.9f, 0, 1.4f), new Vector3(.65f, .4f, .5f));
                }
                GroveCount++;
            }

            // A courtyard village: stepped stucco buildings around a central
            // loggia. These are still distant geometry and never colliders.
            for (var block = 0; block < 4; block++)
            for (var house = 0; house < 3; house++)
            {
                // Four blocks at 75°, 165°, 255° and 345°, each with three houses 11° apart, give
                // PavilionCount 12.
                var a = 75f + block * 90f + (house - 1) * 11f;
                var radius = 97f + (house % 2) * 8f;
                var origin = Polar(radius, a, -1.10f);
                var rot = Quaternion.Euler(0, a, 0);
                // Local helper: turns a house-space offset (x across, y up, z toward the front)
                // into world space using this house's origin and facing.
                Vector3 P(float x, float y, float z) => origin + rot * new Vector3(x, y, z);
                var height = 4.3f + house * 1.2f;
                structure.Box(P(0, height * .5f, 0), new Vector3(11f, height, 9f), rot);
                edge.Box(P(0, height + .18f, 0), new Vector3(11.7f, .36f, 9.7f), rot);
                // A smaller upper storey, shifted off centre on top of the main block, for the
                // stepped look.
                structure.Box(P(2.1f, height + 1.15f, 1f), new Vector3(5f, 2f, 5f), rot);
                edge.Box(P(2.1f, height + 2.25f, 1f), new Vector3(5.4f, .22f, 5.4f), rot);
                // The loggia's clear archways, not an abstract opaque court.
                glass.Box(P(0, 2f, -4.56f), new Vector3(8.8f, 2.6f, .1f), rot);
                // Three columns at x = -3.4, 0 and 3.4 stand just in front of the glazing at z
                // -4.56.
                for (var column = -1; column <= 1; column++) structure.Box(P(column * 3.4f, 2f, -4.66f), new Vector3(.27f, 3.3f, .26f), rot);
                edge.Box(P(0, 3.5f, -5.1f), new Vector3(10f, .18f, 2f), rot);
                lawn.Box(P(0, .035f, -7f), new Vector3(13f, .08f, 4f), rot);
                PavilionCount++;
            }

            Bake("Coastal meadow bands", meadow, new Color(.40f, .49f, .30f));
            Bake("Sandstone promenade", lawn, new Color(.76f, .68f, .52f));
            Bake("Garden gravel and stones", gravel, new Color(.62f, .59f, .48f));
            Bake("Coastal oak trunks", trunk, new Color(.40f, .34f, .25f));
            Bake("Live oak crowns", crown, new Color(.29f, .43f, .29f));
            Bake("Sage shrub beds", shrub, new Color(.44f, .56f, .44f));
            Bake("Neighborhood stucco", structure, new Color(.83f, .76f, .62f));
            Bake("Terracotta roof trim", edge, new Color(.64f, .37f, .25f));
            Bake("Recessed neighborhood glazing", glass, new Color(.24f, .40f, .43f));
        }

        private void Palms()
        {
            var trunks = new Geometry();
            var fronds = new Geometry();
            // Eight groups of three palms, 45° apart, give PalmCount 24; each later palm steps
            // 5.7° round and 7 units out.
            for (var group = 0; group < 8; group++)
            for (var palm = 0; palm < 3; palm++)
            {
                var a = group * 45f + 9f + palm * 5.7f;
                var radius = 73f + palm * 7f;
                var h = 8.5f + (group % 3) * 1.5f + palm * .6f;
                var root = Polar(radius, a, -1f);
                var lean = new Vector3(Mathf.Sin(a) * .7f, 0, Mathf.Cos(a) * .7f);
                var crown = root + Vector3.up * h + lean;
                // The trunk box is centred between root and crown and turned from straight up to
                // the lean direction.
                trunks.Box((root + crown) * .5f, new Vector3(.42f, h, .42f), Quaternion.FromToRotation(Vector3.up, crown - root));
                for (var f = 0; f < 8; f++)
                {
                    // Eight fronds per palm, 45° apart, with the fan rotated 13° per group so
                    // groups don't look identical.
                    var rad = (f * 45 + group * 13) * Mathf.Deg2Rad;
                    var forward = new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad));
                    // Frond spine: from the crown out 4.7 units, rising by a sine arch then
                    // drooping; at t = 1 it ends 1.15 below the crown.
                    Vector3 Center(float t) => crown + forward * (t * 4.7f) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 1.35f - t * t * 1.15f);
                    var side = new Vector3(forward.z, 0, -forward.x);
                    const int segments = 4;
                    for (var segment = 0; segment < segments; segment++)
                    {
                        var t0 = segment / (float)segments; var t1 = (segment + 1) / (float)segments;
                        // Width follows a sine, widest (.615) mid-frond and .015 at both ends so
                        // tips taper without collapsing to zero.
                        var w0 = Mathf.Sin(t0 * Mathf.PI) * .6f + .015f;
                        var w1 = Mathf.Sin(t1 * Mathf.PI) * .6f + .015f;
                        var a0 = Center(t0) - side * w0; var a1 = Center(t1) - side * w1;
                        var b1 = Center(t1) + side * w1; var b0 = Center(t0) + side * w0;
                        // Each strip is added twice with opposite winding, so the frond shows from
                        // both sides.
                        fronds.Quad(a0, a1, b1, b0); fronds.Quad(b0, b1, a1, a0);
                    }
                }
                PalmCount++;
            }
            Bake("Palm trunks", trunks, new Color(.48f, .40f, .28f));
            Bake("Palm frond silhouettes", fronds, new Color(.30f, .44f, .29f));
        }

        private void Ridge(string name, float radius, float height, Color color, int seed)
        {
            // Ridge vertex for column i and row 0..4; i % 128 makes column 128 reuse column 0,
            // closing the ring seamlessly.
            Vector3 Point(int i, int row)
            {
                var a = (i % 128) * Mathf.PI * 2f / 128f;
                // Sampling noise on a circle (sin, cos) rather than along the angle keeps the
                // outline continuous where it wraps.
                var l = Mathf.PerlinNoise(Mathf.Sin(a) * 2.3f + seed, Mathf.Cos(a) * 2.3f + seed);
                var detail = Mathf.PerlinNoise(Mathf.Sin(a) * 8f + seed, Mathf.Cos(a) * 8f + seed);
                // Height is at least 23% of the peak value, plus up to 13% fine detail.
                var h = (.23f + .77f * l) * height + detail * height * .13f;
                // Rows 0 and 4 sit at zero height, forming the foot on either side; row 2 is the
                // crest.
                var rowScale = new[] { 0f, .57f, 1f, .44f, 0f }[row];
                // Rows spread radially by 11% each, e.g. radius 410 runs from 319.8 (row 0) to
                // 500.2 (row 4).
                return Polar(radius + (row - 2) * radius * .11f, i * 360f / 128f, -1.1f + h * rowScale);
            }
            var g = new Geometry();
            for (var i = 0; i < 128; i++)
            for (var row = 0; row < 4; row++)
                g.Quad(Point(i, row), Point(i, row + 1), Point(i + 1, row + 1), Point(i + 1, row));
            Bake(name, g, color);
        }

        /// <summary>
        /// Turns one buffer into one renderer, so each call is one entry in BatchCount; with the
        /// calls in Build, CoastalPark and Palms that is 20.
        /// </summary>
        private void Bake(string name, Geometry g, Color color)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(g.Vertices);
            mesh.SetTriangles(g.Triangles, 0);
            // Because Geometry never shares vertices, recalculated normals give flat faces.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Each mesh gets its own copy of the shared resource material, so setting colours
            // never alters the asset.
            var mat = new Material(Resources.Load<Material>("Sytedex/CampusDetails/Porcelain trim")) { name = name };
            mat.SetColor("_BaseColor", color); mat.SetTexture("_BaseMap", null); mat.SetFloat("_Metallic", 0); mat.SetFloat("_Smoothness", .15f);
            // A weak emission of 16% of the base colour keeps the colour visible even though the
            // renderer neither casts nor receives shadows.
            mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", color * .16f);

            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Both "Palm trunks" and "Palm frond silhouettes" match; only the frond mesh gets the
            // extra vertical flutter.
            if (name.StartsWith("Palm ", System.StringComparison.Ordinal))
            {
                mesh.MarkDynamic();
                // The bounds grow by 1.5 so vertices moved by LateUpdate stay inside them and the
                // mesh isn't culled early.
                var bounds = mesh.bounds; bounds.Expand(1.5f); mesh.bounds = bounds;
                // Original keeps the rest pose; Moving is a reused buffer so each wind pass
                // allocates nothing.
                _wind.Add(new WindMesh { Mesh = mesh, Original = mesh.vertices,
                    Moving = new Vector3[mesh.vertexCount], Leaves = name.Contains("frond") });
            }
            _owned.Add(mesh);
            _owned.Add(mat);
            TriangleCount += g.Triangles.Count / 3;
            BatchCount++;
        }

        private sealed class WindMesh
        {
            public Mesh Mesh; public Vector3[] Original; public Vector3[] Moving; public bool Leaves;
        }

        private void UpdateCameras()
        {
            // Only perspective game cameras are touched, and the far plane is only ever raised to
            // 900, never lowered; 900 exceeds the 650 apron radius.
            foreach (var cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (cam.cameraType == CameraType.Game && !cam.orthographic)
                    cam.farClipPlane = Mathf.Max(cam.farClipPlane, 900f);
            }
        }
        private void LateUpdate()
        {
            // The camera pass repeats every second, on unscaled time, so it still runs while the
            // game is paused.
            if (Time.unscaledTime >= _nextCameraCheck) { _nextCameraCheck = Time.unscaledTime + 1f; UpdateCameras(); }
            // Wind is throttled to 20 passes per second and skipped while deltaTime is zero, so
            // paused scenes don't recompute vertices.
            if (Time.time < _nextWind || Time.deltaTime <= 0f) return;
            _nextWind = Time.time + 0.05f;
            foreach (var wind in _wind)
            {
                for (var i = 0; i < wind.Original.Length; i++)
                {
                    var p = wind.Original[i];
                    // Sway grows with height, squared: y = -1 gives 0, y = 6 gives .25, y = 13 or
                    // more gives 1, so roots stay put and crowns move most.
                    var influence = Mathf.Pow(Mathf.Clamp01((p.y + 1f) / 14f), 2f);
                    // Position-based phase offsets keep neighbouring palms out of step; the z sway
                    // is 43% of the x sway.
                    var lateral = Mathf.Sin(Time.time * .72f + p.x * .023f + p.z * .017f) * .23f * influence;
                    var lift = wind.Leaves ? Mathf.Sin(Time.time * 2.1f + p.x * .9f + p.z * .5f) * .035f * influence : 0f;
                    wind.Moving[i] = p + new Vector3(lateral, lift, lateral * .43f);
                }
                wind.Mesh.SetVertices(wind.Moving);
            }
            WindUpdateCount++;
        }

        private void OnDestroy()
        {
            // The original is restored before the loop frees the tinted copy, so the scene is
            // never left pointing at a destroyed material.
            if (_originalSky != null) RenderSettings.skybox = _originalSky;
            foreach (var owned in _owned)
            {
                if (owned != null) Destroy(owned);
            }
        }

        /// <summary>
        /// Unindexed triangle buffer: every triangle appends three fresh vertices, so
        /// Triangles.Count / 3 is the triangle count.
        /// </summary>
        private sealed class Geometry
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();
            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                var i = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c);
                Triangles.Add(i); Triangles.Add(i + 1); Triangles.Add(i + 2);
            }

            /// <summary>
            /// Splits quad a-b-c-d along the a-c diagonal; corners must be given in order around
            /// the edge.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(a, b, c); Tri(a, c, d); }

            /// <summary>
            /// Eight-sided dome with an open bottom: base ring at 80% radius, widest ring at 65%
            /// height, then a point at the top.
            /// </summary>
            public void Mound(Vector3 center, Vector3 size)
            {
                Vector3 Point(int i, int row)
                {
                    var ring = i * Mathf.PI / 4f;
                    var y = row == 0 ? 0f : row == 1 ? .65f : 1f;
                    var r = row == 0 ? .8f : row == 1 ? 1f : 0f;
                    return center + Vector3.Scale(size, new Vector3(Mathf.Sin(ring) * r, y, Mathf.Cos(ring) * r));
                }
                for (var i = 0; i < 8; i++)
                for (var row = 0; row < 2; row++) Quad(Point(i, row), Point(i + 1, row), Point(i + 1, row + 1), Point(i, row + 1));
            }

            public void Box(Vector3 center, Vector3 size, Quaternion rotation)
            {
                // Corner index bits pick the sign per axis: bit 0 is x, bit 1 is y, bit 2 is z, so
                // p[7] is the +x +y +z corner.
                var p = new Vector3[8];
                for (var i = 0; i < 8; i++)
                    p[i] = center + rotation * Vector3.Scale(size, new Vector3(
                        (i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                Quad(p[0], p[2], p[3], p[1]); Quad(p[4], p[5], p[7], p[6]); Quad(p[0], p[4], p[6], p[2]);
                Quad(p[1], p[3], p[7], p[5]); Quad(p[2], p[6], p[7], p[3]); Quad(p[0], p[1], p[5], p[4]);
            }
        }
    }
}
