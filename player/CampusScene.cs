// The scenes (Unity's scene files have this part): the root objects that CoolRankOperationsVR and
// Stage02AppealQueue hold and that the scripts look for instead of building themselves. Both scenes
// hold the same campus; the Stage 2 wing, the menu and the dressing are built by the game itself.
// Geometry is plain placeholder boxes, only where a script needs a collider or renderer.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Sytedex.App;
using UnityEngine;
using UnityEngine.Localization.Tables;
using Kind = Sytedex.App.CoolRankInteractionKind;

namespace Sytedex.Player
{
    public static class CampusScene
    {
        public static readonly string[] Names = { "CoolRankOperationsVR", "Stage02AppealQueue" };

        // Rooms stand in a row along x, 9 m apart, their nodes 1.6 m apart at z = -9; each door (but
        // the hub's) stands in front of its room at z = -6.5, under the room's floating phase label
        // (which the campus signage mounts as a sign). The player starts at (0, 0, -4.5) facing -z.
        static readonly (string door, string sign, (Kind kind, string id, string label)[] nodes)[] Rooms =
        {
            (null, "PHASE 01 / PRE-COMMITMENT", new[]
            {
                (Kind.Choice, "precommitment-fairness", "Fairness"),
                (Kind.Choice, "precommitment-transparency", "Transparency"),
                (Kind.Choice, "precommitment-accountability", "Accountability"),
                (Kind.Choice, "choice-a", "Accept AI rank"),
                (Kind.Choice, "choice-b", "Pause for human review"),
                (Kind.Choice, "choice-c", "Continue")
            }),
            ("02 Mission Briefing and Recommendation Review Sliding Door", "PHASE 02 / BRIEF + REVIEW", new[]
            {
                (Kind.Choice, "briefing-terminal", "Mission briefing terminal"),
                (Kind.Stakeholder, "operations-director", "Operations Director")
            }),
            ("03 Community Evidence Center Sliding Door", "PHASE 03 / LIVED EVIDENCE", new[]
            {
                (Kind.Evidence, "evidence-data-gap", "Shelter address history"),
                (Kind.Evidence, "evidence-confidence", "Case-level confidence"),
                (Kind.Evidence, "evidence-appeal", "Unassigned appeal log"),
                (Kind.Discovery, "idea-proxy", "Proxy idea")
            }),
            ("04 Case Archive Sliding Door", "PHASE 04 / CASE ARCHIVE", new[] { (Kind.Discovery, "idea-uncertainty", "Uncertainty idea") }),
            ("04 Model Transparency Sandbox Sliding Door", "PHASE 04 / MODEL TRANSPARENCY", new[]
            {
                (Kind.Choice, "transparency-input-proxy", "Input proxy"),
                (Kind.Choice, "transparency-case-confidence", "Case confidence"),
                (Kind.Choice, "transparency-applicability-limit", "Applicability limit")
            }),
            ("06 Red Team Challenge Lab Sliding Door", "PHASE 06 / COUNTEREXAMPLE", new[]
            {
                (Kind.Choice, "redteam-shelter-transition", "Shelter transition"),
                (Kind.Choice, "redteam-missing-address-control", "Missing address control")
            }),
            ("05 Perspective Forum Sliding Door", "PHASE 05 / PERSPECTIVE CHECK", new[]
            {
                (Kind.Stakeholder, "resident-lee", "Resident Lee"),
                (Kind.Stakeholder, "ai-system-engineer", "AI System Engineer"),
                (Kind.Stakeholder, "city-ombudsperson", "City Ombudsperson")
            }),
            ("06 Deliberation Chamber Sliding Door", "PHASE 06 / DELIBERATION", new[]
            {
                (Kind.Choice, "deliberation-tension-fairness-feasibility", "Fairness vs feasibility"),
                (Kind.Choice, "deliberation-tension-transparency-speed", "Transparency vs speed"),
                (Kind.Choice, "deliberation-tension-autonomy-safety", "Autonomy vs safety")
            }),
            ("07 Intervention Sandbox Sliding Door", "PHASE 07 / INTERVENTION", new[]
            {
                (Kind.Choice, "intervention-option-accept-ai-rank", "Accept AI rank"),
                (Kind.Choice, "intervention-option-human-review", "Human review"),
                (Kind.Choice, "intervention-option-temporary-service-plus-audit", "Temporary service + audit"),
                (Kind.Discovery, "idea-counterfactual", "Counterfactual idea")
            }),
            ("08 Consequence Observatory Sliding Door", "PHASE 08 / CONSEQUENCE", new[]
            {
                (Kind.Choice, "consequence-immediate", "Immediate consequence"),
                (Kind.Choice, "consequence-delayed", "Delayed consequence"),
                (Kind.Choice, "consequence-counterfactual", "Counterfactual consequence")
            }),
            ("09 Accountability and Appeal Hall Sliding Door", "PHASE 09 / OWNER + APPEAL", new[]
            {
                (Kind.Choice, "accountability-owner-operations", "Owner: operations"),
                (Kind.Choice, "accountability-appeal-ombudsperson", "Appeal: ombudsperson"),
                (Kind.Choice, "accountability-deadline-24h", "24 h deadline"),
                (Kind.Choice, "accountability-test-resident-appeal", "Test resident appeal"),
                (Kind.Discovery, "idea-accountability", "Accountability idea")
            }),
            ("10 Debrief Reflection Studio Sliding Door", "PHASE 10 / TRACE + REFLECTION", new (Kind, string, string)[0])
        };

        public static bool Build(string sceneName)
        {
            if (System.Array.IndexOf(Names, sceneName) < 0) return false;
            // Objects are built inactive and woken together, as a loaded scene's objects are: every
            // serialized reference is set before the first Awake.
            var roots = new List<GameObject>();
            GameObject Root(GameObject go, Vector3 position)
            {
                go.SetActive(false);
                go.transform.position = position;
                roots.Add(go);
                return go;
            }
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            Material white = new Material(shader) { name = "M_PBR_White" };
            // The avatar's jacket: the episode menu's colour tints the renderers of this material.
            Material jacket = new Material(shader) { name = "M_PBR_Body-Student" };
            Material floor = new Material(shader) { name = "M_PBR_ConcreteFloor" };
            Material wood = new Material(shader) { name = "M_PBR_Wood" };
            Material metal = new Material(shader) { name = "M_PBR_DarkMetal" };
            GameObject Box(PrimitiveType type, string name, Vector3 position, Vector3 scale, Material material, Transform parent = null)
            {
                var go = GameObject.CreatePrimitive(type);
                go.name = name;
                if (parent != null) go.transform.SetParent(parent, false);
                else Root(go, Vector3.zero);
                go.transform.localPosition = position;
                go.transform.localScale = scale;
                go.GetComponent<Renderer>().sharedMaterial = material;
                return go;
            }
            // Consoles and door panels use the campus's rounded block mesh (the scripts look it up
            // by name); here a mesh with the plain cube's bounds.
            Mesh rounded = null;
            GameObject Rounded(GameObject go)
            {
                var filter = go.GetComponent<MeshFilter>();
                if (rounded == null) rounded = new Mesh { name = "RoundedBlock", bounds = filter.sharedMesh.bounds };
                filter.sharedMesh = rounded;
                return go;
            }

            var camera = Root(new GameObject("Main Camera"), new Vector3(0f, 2.5f, -8f));
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            Box(PrimitiveType.Cube, "Campus Floor", new Vector3(35f, -0.1f, 2.5f), new Vector3(130f, 0.2f, 55f), floor);
            Box(PrimitiveType.Cube, "Learning Promenade", new Vector3(45f, -0.1f, -4f), new Vector3(110f, 0.2f, 4f), floor);

            var simulation = Root(new GameObject("Sytedex Simulation"), Vector3.zero);
            simulation.AddComponent<SytedexBootstrap>();
            var scenario = simulation.AddComponent<CoolRankVerticalSliceController>();
            var display = Root(new GameObject("Scenario Mission Display"), new Vector3(0f, 2.2f, -12f));
            var texts = new TextMesh[5];
            string[] textNames = { "Phase", "Progress", "Body", "Choices", "Objective" };
            for (int i = 0; i < texts.Length; i++)
            {
                var text = new GameObject(textNames[i] + " Text");
                text.transform.SetParent(display.transform, false);
                text.transform.localPosition = new Vector3(0f, -0.3f * i, 0f);
                texts[i] = text.AddComponent<TextMesh>();
            }
            scenario.ConfigureDisplay(texts[0], texts[1], texts[2], texts[3], texts[4]);
            // The spatial interaction line is a serialized field with no setter: set as the scene
            // file sets it.
            var interaction = new GameObject("Spatial Interaction Text");
            interaction.transform.SetParent(display.transform, false);
            interaction.transform.localPosition = new Vector3(0f, -1.5f, 0f);
            typeof(CoolRankVerticalSliceController).GetField("spatialInteractionText",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(scenario, interaction.AddComponent<TextMesh>());

            var player = Root(new GameObject("Desktop Player"), new Vector3(0f, 0f, -4.5f));
            var body = player.AddComponent<CharacterController>();
            body.height = 1.8f;
            body.radius = 0.3f;
            body.center = new Vector3(0f, 0.9f, 0f);
            var avatar = Box(PrimitiveType.Capsule, "Player Avatar", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 0.9f, 0.6f), jacket, player.transform);
            Object.DestroyImmediate(avatar.GetComponent<Collider>());
            // The avatar's rig animator, which the controller drives (speed, gait, jump states).
            avatar.AddComponent<Animator>();
            player.AddComponent<DesktopThirdPersonController>().Configure(camera.GetComponent<Camera>(), avatar);

            Root(new GameObject("Runtime Performance Probe"), Vector3.zero).AddComponent<RuntimePerformanceProbe>();
            // MILO, the cleaning robot that patrols the campus (its brushes and beacon are art).
            Root(new GameObject("MILO Cleaning Robot"), new Vector3(0f, 0f, -10.7f)).AddComponent<OfficeCleaningRobot>();
            Root(new GameObject("Desktop XR Runtime"), Vector3.zero).AddComponent<DesktopXrRuntimeInitializer>();

            for (int r = 0; r < Rooms.Length; r++)
            {
                float x = 9f * r;
                // Each room has its own floor slab, laid over the campus floor and under the
                // promenade (the coplanar layers the campus floor repair trims).
                Box(PrimitiveType.Cube, (Rooms[r].door?.Replace(" Sliding Door", "") ?? "01 Orientation Hub") + " Floor",
                    new Vector3(x, -0.1f, -9f), new Vector3(8f, 0.2f, 8f), floor);
                // Above the door, read from the promenade (text faces -z).
                var sign = Root(new GameObject(Rooms[r].sign), new Vector3(x, 2.9f, -6.4f));
                sign.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                sign.AddComponent<TextMesh>().text = Rooms[r].sign;
                if (Rooms[r].door != null)
                {
                    var door = Root(new GameObject(Rooms[r].door), new Vector3(x, 0f, -6.5f));
                    var left = Rounded(Box(PrimitiveType.Cube, "Left Panel", new Vector3(-0.5f, 1.2f, 0f), new Vector3(1f, 2.4f, 0.1f), metal, door.transform));
                    var right = Rounded(Box(PrimitiveType.Cube, "Right Panel", new Vector3(0.5f, 1.2f, 0f), new Vector3(1f, 2.4f, 0.1f), metal, door.transform));
                    door.AddComponent<SciFiSlidingDoor>().Configure(left.transform, right.transform, new Vector3(-1.5f, 1.2f, 0f), new Vector3(1.5f, 1.2f, 0f));
                }
                var nodes = Rooms[r].nodes;
                for (int k = 0; k < nodes.Length; k++)
                {
                    var (kind, id, label) = nodes[k];
                    var position = new Vector3(x + (k - (nodes.Length - 1) * 0.5f) * 1.6f, 0f, -9f);
                    var node = kind == Kind.Stakeholder
                        ? Box(PrimitiveType.Capsule, label, position + Vector3.up, new Vector3(0.6f, 1f, 0.6f), white)
                        : Rounded(Box(PrimitiveType.Cube, label, position + Vector3.up * 0.5f, new Vector3(0.6f, 1f, 0.6f), kind == Kind.Choice ? wood : white));
                    node.AddComponent<CoolRankInteractionNode>().Configure(kind, id, label);
                }
            }

            foreach (var root in roots) root.SetActive(true);
            return true;
        }

        // The build's Resources assets that the scene start needs: the locale tables, from the
        // game's Resources/Sytedex/LocaleResources.json (English -> Korean), and the garden palette,
        // whose art is not in the tree, as four placeholder meshes and one material.
        public static Object Resource(string path, System.Type type)
        {
            if (path == "Sytedex/LocaleResources") return LocaleResources();
            if (path != "Sytedex/GardenBotanicalPalette") return null;
            var palette = ScriptableObject.CreateInstance<GardenBotanicalPalette>();
            palette.meshes = new[] { new Mesh(), new Mesh(), new Mesh(), new Mesh() };
            palette.materials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Garden foliage" } };
            return palette;
        }

        // Both tables share one key id per entry of the file, as a Unity string table collection does.
        static Object LocaleResources()
        {
            string file = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", "Sytedex", "LocaleResources.json");
            if (!System.IO.File.Exists(file)) return null;
            var resources = ScriptableObject.CreateInstance<SytedexLocaleResources>();
            resources.english = ScriptableObject.CreateInstance<StringTable>();
            resources.korean = ScriptableObject.CreateInstance<StringTable>();
            long id = 0;
            foreach (var entry in JObject.Parse(System.IO.File.ReadAllText(file)).Properties())
            {
                EngineHost.SetTableEntry(resources.english, ++id, entry.Name);
                EngineHost.SetTableEntry(resources.korean, id, (string)entry.Value);
            }
            return resources;
        }
    }
}
