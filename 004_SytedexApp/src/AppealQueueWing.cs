/*
 * Builds the south appeal wing out of scaled cube primitives when Build is called: connector and
 * promenade floors, parapets, expansion joints, three pavilions, an arcade cabinet, an entry
 * canopy and copies of a plant found in the scene. Build looks up the RoundedBlock mesh and makes
 * the five materials first, because every Box call reads _bevel and is handed one of them.
 * Pavilion adds each pavilion's walls, desks, terminals, workbench and light. The component owns
 * the materials and destroys them with itself.
 */
using System.Linq;
using Sytedex.Scenario;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    public sealed class AppealQueueWing : MonoBehaviour
    {
        private Material _stone, _dark, _trim, _wood, _white;
        private Mesh _bevel;

        public void Build()
        {
            _bevel = Resources.FindObjectsOfTypeAll<Mesh>().FirstOrDefault(m => m.name == "RoundedBlock");
            // Surface picks its source material from a word in this name, so these names also
            // decide what is copied.
            _stone = Surface("Wing limestone", new Color(.43f, .51f, .53f), .2f, .10f);
            _dark = Surface("Wing anodized frame", new Color(.045f, .09f, .12f), .58f, .55f);
            _trim = Surface("Wing cyan enamel", new Color(.12f, .75f, .71f), .65f, .22f);
            _wood = Surface("Wing oak", new Color(.53f, .29f, .12f), .3f, .05f);
            _white = Surface("Wing porcelain", new Color(.83f, .88f, .87f), .56f, .10f);
            Box("South connector Floor", new Vector3(0, -.12f, -18), new Vector3(1.8f, .24f, 20), _stone);
            Box("South promenade Floor", new Vector3(0, -.12f, -29), new Vector3(44, .24f, 16), _stone);
            for (var side = -1; side <= 1; side += 2)
            {
                Box("Path cyan inlay", new Vector3(side * .74f, .006f, -18), new Vector3(.06f, .012f, 20), _trim, false);
                Box("Perimeter parapet", new Vector3(side * 22, .48f, -29), new Vector3(.22f, .96f, 16), _dark);
            }
            Box("South perimeter parapet", new Vector3(0, .48f, -37), new Vector3(44, .96f, .22f), _dark);
            // Despite its name, z is the x position here: it runs from -20 to 20 in steps of 2,
            // giving 21 thin joints across the promenade, none with a collider.
            for (var z = -20; z <= 20; z += 2) Box("Promenade expansion joint", new Vector3(z, .003f, -29), new Vector3(.018f, .008f, 16), _dark, false);
            // i = 0, 1, 2 centres the pavilions at x = -14, 0 and 14; the index also picks the
            // pavilion name, desk count and record ids.
            for (var i = 0; i < 3; i++) Pavilion((i - 1) * 14, i);
            Box("Signal Sort cabinet", new Vector3(7, .75f, -26), new Vector3(1.25f, 1.5f, .85f), _dark);
            Box("Signal Sort arcade screen", new Vector3(7, 1.65f, -26), new Vector3(1.15f, .7f, .12f), _trim).AddComponent<CoolRankInteractionNode>().Configure(CoolRankInteractionKind.Choice, "appeal-arcade", "Signal Sort / Arcade");
            Box("Arcade control deck", new Vector3(7, 1.23f, -25.63f), new Vector3(1.32f, .12f, .52f), _wood);
            for (var i = 0; i < 3; i++) Box("Arcade button", new Vector3(6.69f + i * .3f, 1.32f, -25.54f), new Vector3(.15f, .08f, .15f), i == 1 ? _trim : _white, false);
            for (var side = -1; side <= 1; side += 2) Box("Entry post", new Vector3(side * 2.1f, 1.85f, -22), new Vector3(.16f, 3.7f, .16f), _dark);
            Box("Entry canopy", new Vector3(0, 3.75f, -22), new Vector3(4.8f, .16f, 1.4f), _trim);
            // Any LODGroup whose name contains Plant or Botanical serves as the template; with
            // none, the wing gets no plants.
            var plant = FindObjectsByType<LODGroup>(FindObjectsSortMode.None).FirstOrDefault(g => g.name.Contains("Plant") || g.name.Contains("Botanical"));
            if (plant != null)
            {
                for (var i = 0; i < 4; i++)
                {
                    var copy = Instantiate(plant.gameObject, transform); copy.name = "South wing botanical detail";
                    copy.transform.position = new Vector3(-20 + i * 13.3f, 0, -24);
                    // The copies keep none of the template's interaction nodes.
                    foreach (var node in copy.GetComponentsInChildren<CoolRankInteractionNode>()) Destroy(node);
                }
            }
        }

        private void Pavilion(float x, int index)
        {
            var names = new[] { "01  INTAKE", "02  REVIEW LAB", "03  APPEAL DESK" };
            Box(names[index] + " back wall", new Vector3(x, 1.5f, -35.8f), new Vector3(11, 3, .2f), _dark);
            Box("Pavilion canopy", new Vector3(x, 3.25f, -32), new Vector3(12, .24f, 8.3f), _white);
            for (var side = -1; side <= 1; side += 2)
            {
                Box("Canopy support", new Vector3(x + side * 5.7f, 1.6f, -28.2f), new Vector3(.16f, 3.2f, .16f), _dark);
                Box("Canopy trim", new Vector3(x + side * 5.8f, 3.11f, -32), new Vector3(.1f, .07f, 8), _trim, false);
                Box("Bench seat", new Vector3(x + side * 4.8f, .48f, -33), new Vector3(.72f, .12f, 2.2f), _wood);
                Box("Bench footing", new Vector3(x + side * 4.8f, .22f, -33), new Vector3(.5f, .44f, 1.8f), _dark);
            }
            // Record numbers run on across pavilions: pavilion 0 gets records 0 and 1, pavilion 1
            // gets 2 and 3, and pavilion 2 only 4. That makes five in all, so EvidenceTitles needs
            // at least five entries.
            var first = index * 2;
            // The last pavilion gets one desk at its centre; the others get two, at x - 2.2 and x
            // + 2.2.
            for (var desk = 0; desk < (index == 2 ? 1 : 2); desk++)
            {
                var dx = x + (index == 2 ? 0 : (desk == 0 ? -2.2f : 2.2f));
                Box("Review desk plinth", new Vector3(dx, .47f, -32.6f), new Vector3(1.6f, .94f, .65f), _dark);
                Box("Rounded oak desktop", new Vector3(dx, 1.01f, -32.6f), new Vector3(2.1f, .14f, 1.05f), _wood);
                Box("Appeal evidence terminal", new Vector3(dx, 1.52f, -32.8f), new Vector3(1.5f, .8f, .12f), _trim).AddComponent<CoolRankInteractionNode>().Configure(CoolRankInteractionKind.Evidence, "appeal-record-" + (first + desk), AppealQueueContent.EvidenceTitles[first + desk]);
                // Twelve keys in two rows of six: key % 6 picks the column, 0.17 apart, and key /
                // 6 the row, 0.13 apart. Key 7 lands in column 1, row 1, at dx - 0.26 and z
                // -32.22.
                for (var key = 0; key < 12; key++) Box("Keyboard key", new Vector3(dx - .43f + (key % 6) * .17f, 1.1f, -32.35f + (key / 6) * .13f), new Vector3(.12f, .022f, .09f), _white, false);
                Box("Screen support", new Vector3(dx, 1.22f, -32.83f), new Vector3(.14f, .36f, .1f), _dark, false);
                for (var paper = 0; paper < 3; paper++) Box("Case file sheet", new Vector3(dx + .73f, 1.102f + paper * .01f, -32.52f), new Vector3(.3f, .008f, .37f), _white, false);
            }
            var bench = Box("Wing workbench", new Vector3(x, 1.15f, -29.2f), new Vector3(2.8f, .18f, 1), _white);
            Box("Workbench base", new Vector3(x, .54f, -29.2f), new Vector3(2.25f, 1.08f, .6f), _dark);
            // Pavilion 0's workbench gets the caseworker id and title; pavilions 1 and 2 get
            // appeal-workbench-1 and appeal-workbench-2.
            bench.AddComponent<CoolRankInteractionNode>().Configure(CoolRankInteractionKind.Choice, index == 0 ? "appeal-caseworker" : "appeal-workbench-" + index, index == 0 ? "Caseworker context note" : "Appeal casebook");
            var lightObject = new GameObject("Wing practical light"); lightObject.transform.SetParent(transform);
            lightObject.transform.position = new Vector3(x, 2.8f, -31); var light = lightObject.AddComponent<Light>(); light.type = LightType.Point; light.range = 9; light.intensity = 3.2f; light.color = new Color(.69f, .89f, 1); light.shadows = LightShadows.None;
        }
        private Material Surface(string name, Color color, float smoothness, float metallic)
        {
            // Words are matched as substrings in this order; the enamel and the porcelain both
            // fall through to M_PBR_White.
            var source = name.Contains("limestone") ? "M_PBR_ConcreteFloor" : name.Contains("oak") ? "M_PBR_Wood" : name.Contains("frame") ? "M_PBR_DarkMetal" : "M_PBR_White";
            var shared = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == source);
            // A found source is copied, so the colour and surface settings below leave the shared
            // asset as it was; otherwise a plain URP Lit material is made.
            var material = shared != null ? new Material(shared) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.name = name; material.enableInstancing = true;
            material.SetColor("_BaseColor", color); material.SetFloat("_Smoothness", smoothness); material.SetFloat("_Metallic", metallic);
            return material;
        }
        private GameObject Box(string name, Vector3 position, Vector3 size, Material material, bool collider = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name; go.transform.SetParent(transform, false);
            go.transform.position = position; go.transform.localScale = size;
            // Names containing Floor or wall (case-sensitive) keep the flat cube; all others take
            // the rounded mesh when it was found.
            if (_bevel != null && !name.Contains("Floor") && !name.Contains("wall")) go.GetComponent<MeshFilter>().sharedMesh = _bevel;
            var renderer = go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
            if (name.Contains("Floor"))
            {
                var floorBlock = new MaterialPropertyBlock();
                // Tiles the base map once per 2 units, never less than once: the 44 by 16
                // promenade gets 22 by 8 tiles, and the 1.8 by 20 connector gets 1 by 10. A
                // property block leaves the material itself unchanged.
                floorBlock.SetVector("_BaseMap_ST", new Vector4(Mathf.Max(1, size.x / 2), Mathf.Max(1, size.z / 2), 0, 0));
                renderer.SetPropertyBlock(floorBlock);
            }
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to stop it acting in between.
            if (!collider) { go.GetComponent<Collider>().enabled = false; Destroy(go.GetComponent<Collider>()); }
            return go;
        }
        /// <summary>
        /// Releases only the five materials made in Build; the shared bevel mesh is left alone.
        /// </summary>
        private void OnDestroy() { Destroy(_stone); Destroy(_dark); Destroy(_trim); Destroy(_wood); Destroy(_white); }
    }
}
