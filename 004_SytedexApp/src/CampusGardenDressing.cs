/*
 * Dresses the scene with low garden geometry made from scaled cubes and palette foliage, all
 * parented under this component. Build loads the foliage palette and an optional rounded mesh and
 * makes tinted material copies. It then places an exterior backdrop with gravel beds and trees, a
 * fixed set of planter islands and thin cedar insets. In the Stage02 scene only, it adds benched
 * islands, three canopy pavilions and bollard lanterns. PocketGarden tests each island site
 * against colliders and interaction nodes before building, and counts the sites it skips. Created
 * materials are destroyed with the component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>
    /// Adds low-height gardens to the live school: planted gravel beds outside
    /// the campus footprint, then small planter islands on free sites inside it.
    /// Sites occupied by colliders or near interaction nodes are skipped.
    /// </summary>
    public sealed class CampusGardenDressing : MonoBehaviour
    {
        /// <summary>
        /// Built once in Build by Surface. Box calls use them, so nothing may place geometry before
        /// Build has set them.
        /// </summary>
        private Material _stone, _wood, _dark, _green, _sand, _light;
        private readonly List<Material> _materials = new();
        /// <summary>
        /// Rounded mesh swapped into most boxes. While it is null, boxes keep the plain cube mesh.
        /// </summary>
        private Mesh _bevel;
        private GardenBotanicalPalette _botanical;
        public int PlantCount { get; private set; }
        public int GardenCount { get; private set; }
        public int SkippedOccupiedSites { get; private set; }

        public void Build()
        {
            // Plant throws if this asset fails to load, so every tree placement depends on it.
            _botanical = Resources.Load<GardenBotanicalPalette>("Sytedex/GardenBotanicalPalette");
            // Searches meshes already loaded, matching by exact name.
            _bevel = Resources.FindObjectsOfTypeAll<Mesh>().FirstOrDefault(m => m.name == "RoundedBlock");
            _stone = Surface("Garden ceramic", "M_PBR_White", new Color(0.68f, 0.75f, 0.68f));
            _wood = Surface("Garden cedar", "M_PBR_Wood", new Color(0.54f, 0.32f, 0.14f));
            _dark = Surface("Garden graphite", "M_PBR_DarkMetal", new Color(0.065f, 0.13f, 0.14f));
            _green = Surface("Garden moss", "M_PBR_ConcreteFloor", new Color(0.19f, 0.32f, 0.22f));
            _sand = Surface("Garden gravel", "M_PBR_ConcreteFloor", new Color(0.58f, 0.55f, 0.43f));
            _light = Surface("Garden warm lens", "M_PBR_White", new Color(1f, 0.81f, 0.43f));
            // The emission keyword and a boosted amber emission color make lenses and wall lights
            // glow.
            _light.EnableKeyword("_EMISSION");
            _light.SetColor("_EmissionColor", new Color(1f, 0.69f, 0.25f) * 1.3f);

            // Lowered exterior surround with outer gravel beds and trees.
            Box("Landscape backdrop", new Vector3(0f, -0.48f, 0f), new Vector3(105f, 0.35f, 108f), _green, false);
            // Places 18 gravel beds, nine per side, at z from -34 to 38. C# remainder keeps the
            // sign, so z = -34 gives -1 and x = side*33.55, while z = 2 gives 2 and x = side*34.9.
            // Each bed gets a tall plant and a smaller one 4 further out and 3.6 ahead.
            for (var side = -1; side <= 1; side += 2)
            {
                for (var z = -34; z <= 38; z += 9)
                {
                    var x = side * (34f + z % 3 * 0.45f);
                    Box("Outer garden gravel", new Vector3(x, -0.2f, z), new Vector3(5f, 0.08f, 7f), _sand, false);
                    Plant(new Vector3(x, -0.12f, z), new Vector3(1.6f, 3.8f, 1.6f));
                    Plant(new Vector3(x + side * 4, -0.12f, z + 3.6f), new Vector3(1.25f, 2.8f, 1.25f));
                }
            }
            // Seven tall trees along z = 37, at x from -27 to 27 in steps of 9.
            for (var x = -27; x <= 27; x += 9) Plant(new Vector3(x, -0.12f, 37f), new Vector3(1.8f, 4.4f, 1.8f));

            // Compact islands occupy boundary margins and sheltered yards.
            foreach (var p in new(float x, float z)[]
            {
                (-15f,-10f),(15f,-10f),(-15f,2f),(15f,2f),(-15f,12f),(15f,12f),
                (-4f,27f),(4f,27f),(-26f,-16.5f),(26f,-16.5f),(-26f,10f),(26f,10f)
            }) PocketGarden(p.x, p.z, false);
            // Nine z positions per side at x = ±13.6 make 18 strips. "inset" in the name keeps
            // them exact cubes, and they carry no collider.
            for (var z = -16; z <= 24; z += 5)
                for (var side = -1; side <= 1; side += 2)
                    Box("Campus circulation inset", new Vector3(side * 13.6f, 0.012f, z), new Vector3(0.12f, 0.012f, 2.2f), _wood, false);

            if (CoolRankVerticalSliceController.IsStage02Scene)
            {
                // Quiet yards with seating, three cedar canopy pavilions and
                // rows of warm bollard lanterns.
                foreach (var p in new(float x, float z)[]
                {
                    (-19f,-24f),(-11f,-24f),(11f,-24f),(19f,-24f),
                    (-7f,-35f),(7f,-35f),(-21f,-31f),(21f,-31f)
                }) PocketGarden(p.x, p.z, true);
                // Side steps by 1 here, taking -1, 0 and 1, so pavilions stand at x = -14, 0 and
                // 14.
                for (var side = -1; side <= 1; side++)
                {
                    var x = side * 14;
                    // Thirteen ribs spaced 0.9 apart, running from x-5.4 to x+5.4.
                    for (var i = 0; i < 13; i++)
                        Box("Cedar canopy rib", new Vector3(x - 5.4f + i * 0.9f, 3.42f, -32f),
                            new Vector3(0.13f, 0.14f, 8.2f), _wood, false);
                    for (var entrance = -1; entrance <= 1; entrance += 2)
                    {
                        Plant(new Vector3(x + entrance * 5.15f, 0, -34.8f), new Vector3(.72f, 1.75f, .72f));
                        Box("Pavilion wall light", new Vector3(x + entrance * 4.4f, 2.35f, -35.57f),
                            new Vector3(.13f, .56f, .08f), _light, false);
                    }
                    Box("Pavilion welcome inset", new Vector3(x, .016f, -27.8f), new Vector3(3.5f, .014f, 1.35f), _sand, false);
                }
                // Six lanterns at z = -21, -28 and -35 on x = ±20.8.
                for (var side = -1; side <= 1; side += 2)
                    for (var z = -21; z >= -35; z -= 7)
                        Lantern(new Vector3(side * 20.8f, 0, z));
            }
            Debug.Log($"[Sytedex][Garden] gardens={GardenCount}, plants={PlantCount}, occupiedSitesSkipped={SkippedOccupiedSites}");
        }

        private void PocketGarden(float x, float z, bool bench)
        {
            // Skip sites already taken by raised colliders or interaction nodes.
            if (Physics.OverlapBox(new Vector3(x, .7f, z), new Vector3(1.85f, .58f, 1.3f), Quaternion.identity,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Any(c => c.enabled && c.bounds.max.y > .3f && !c.transform.IsChildOf(transform)))
            {
                SkippedOccupiedSites++;
                return;
            }
            // A site also counts as taken if any interaction node lies within 2.5 of it in the XZ
            // plane.
            if (FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None)
                .Any(n => Vector2.Distance(new Vector2(n.transform.position.x, n.transform.position.z),
                    new Vector2(x, z)) < 2.5f))
            {
                SkippedOccupiedSites++;
                return;
            }
            var planter = Box("Garden planter island", new Vector3(x, .29f, z), new Vector3(2.7f, .58f, 1.35f),
                _stone, true);
            // Obstacle size is in local space, so Vector3.one matches the scaled 2.7 × 0.58 × 1.35
            // planter. It carves the navmesh only while stationary.
            var o = planter.AddComponent<NavMeshObstacle>();
            o.shape = NavMeshObstacleShape.Box;
            o.size = Vector3.one;
            o.carving = true;
            o.carveOnlyStationary = true;
            Box("Planter soil", new Vector3(x, .588f, z), new Vector3(2.45f, .026f, 1.1f), _dark, false);
            // Three plants 0.78 apart. The middle one is taller, at 1.32 against 0.93.
            for (var i = -1; i <= 1; i++)
                Plant(new Vector3(x + i * .78f, .6f, z), new Vector3(.7f, i == 0 ? 1.32f : .93f, .7f));
            if (bench)
            {
                Box("Cedar garden seat", new Vector3(x, .61f, z + .52f), new Vector3(2.85f, .12f, .4f), _wood, true);
                // Four slats stacked from 0.12 to 0.51, placed just outside the planter's +z face,
                // whose half depth is 0.675.
                for (var i = 0; i < 4; i++)
                    Box("Cedar planter face", new Vector3(x, .12f + i * .13f, z + .685f), new Vector3(2.6f, .07f, .04f), _wood, false);
            }
            GardenCount++;
        }

        private void Lantern(Vector3 p)
        {
            // The bollard spans 0 to 0.86. The lens, centred at 0.88 and 0.12 tall, overlaps its
            // top.
            Box("Garden bollard", p + Vector3.up * .43f, new Vector3(.19f, .86f, .19f), _dark, true);
            Box("Warm bollard lens", p + Vector3.up * .88f, new Vector3(.22f, .12f, .22f), _light, false);
        }

        private void Plant(Vector3 position, Vector3 scale)
        {
            if (_botanical == null) throw new System.InvalidOperationException("Garden botanical palette is missing from the build.");
            var owner = new GameObject("Garden botanical cluster " + PlantCount);
            owner.transform.SetParent(transform, false);
            // World position is set after parenting, while scale is local to this component.
            owner.transform.position = position; owner.transform.localScale = scale;
            // Each plant turns 137 degrees more than the previous one, in integer math. For
            // example, plant 3 gets 411 % 360 = 51 degrees.
            owner.transform.rotation = Quaternion.Euler(0f, PlantCount * 137 % 360, 0f);
            var lods = new LOD[2];
            for (var i = 0; i < 2; i++)
            {
                var child = new GameObject("Garden foliage LOD " + i);
                child.transform.SetParent(owner.transform, false);
                // Even counts use palette meshes 0 and 1, and odd counts use 2 and 3, so the
                // palette needs at least four meshes. i picks the detail level.
                child.AddComponent<MeshFilter>().sharedMesh = _botanical.meshes[PlantCount % 2 * 2 + i];
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = _botanical.materials;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                // LOD 0 shows above 8% of screen height and LOD 1 down to 0.5%. Below that the
                // plant is culled.
                lods[i] = new LOD(i == 0 ? .08f : .005f, new Renderer[] { renderer });
            }
            var group = owner.AddComponent<LODGroup>();
            group.SetLODs(lods);
            group.RecalculateBounds();
            // Incremented last because the count drives the name, rotation and mesh choice above.
            PlantCount++;
        }

        private Material Surface(string name, string sourceName, Color color)
        {
            var source = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m.name == sourceName);
            // Copies the named material if it is loaded. Otherwise it starts from a fresh URP Lit
            // material.
            var material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.name = name;
            // Both properties are set so the tint applies whether the shader reads _BaseColor or
            // _Color.
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            material.enableInstancing = true;
            _materials.Add(material);
            return material;
        }
        private GameObject Box(string name, Vector3 p, Vector3 size, Material material, bool solid)
        {
            // The cube comes with a BoxCollider, which stays a box even when the rounded mesh
            // replaces the visible mesh.
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.transform.SetParent(transform, false);
            o.transform.position = p;
            o.transform.localScale = size;
            // Small raised bodies accept the full bevel; thin insets stay exact.
            if (_bevel != null && !name.Contains("backdrop") && !name.Contains("inset"))
                o.GetComponent<MeshFilter>().sharedMesh = _bevel;
            var r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;
            if (!solid)
            {
                // Destroy only runs at the end of the frame. The collider is disabled first so
                // later physics queries in the same Build, such as PocketGarden's OverlapBox,
                // already ignore it.
                o.GetComponent<Collider>().enabled = false;
                Destroy(o.GetComponent<Collider>());
            }
            return o;
        }

        private void OnDestroy()
        {
            // Only the copied materials are destroyed. The rounded mesh and palette assets are
            // shared and left alone.
            foreach (var m in _materials)
                Destroy(m);
        }
    }
}
