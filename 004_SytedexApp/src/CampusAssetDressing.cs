/*
 * Instantiates detail prefabs from Resources/Sytedex/CampusDetails at positions taken from the
 * scene. A PlanterDetail goes at each object named Garden planter island. In the Stage 2 scene it
 * also places facades, desk objects and a housing at each appeal-record interaction node.
 * EnsureInstalled adds a component only when none exists, and Build logs the counts that Place and
 * its loops keep.
 */
using System;
using System.Linq;
using Sytedex.Scenario;
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Places the campus detail prefabs from Resources.</summary>
    public sealed class CampusAssetDressing : MonoBehaviour
    {
        public int InstanceCount { get; private set; }
        public int FacadeCount { get; private set; }
        public int TerminalCount { get; private set; }
        public int PlanterCount { get; private set; }

        public static void EnsureInstalled()
        {
            if (FindFirstObjectByType<CampusAssetDressing>() != null) return;
            new GameObject("Campus reusable asset detail").AddComponent<CampusAssetDressing>().Build();
        }

        private void Build()
        {
            foreach (var planter in FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "Garden planter island").ToArray())
            {
                Place("PlanterDetail", new Vector3(planter.position.x, 0, planter.position.z));
                PlanterCount++;
            }
            if (CoolRankVerticalSliceController.IsStage02Scene)
            {
                var names = new[] { "Intake", "Review", "Appeal" };
                for (var i = 0; i < 3; i++)
                {
                    // Facades sit at x = -14, 0 and 14 and z -35.65, just in front of the wing's
                    // back walls. Desk objects sit at y 1.245 on the workbench line z -29.2.
                    Place("Facade-" + names[i], new Vector3((i - 1) * 14, 0, -35.65f));
                    FacadeCount++;
                    Place("DeskObjects", new Vector3((i - 1) * 14, 1.22f + 0.025f, -29.2f));
                }
                foreach (var node in FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None).Where(n => n.InteractionId.StartsWith("appeal-record-", StringComparison.Ordinal)))
                {
                    Place("TerminalHousing", node.transform.position);
                    TerminalCount++;
                }
            }
            Debug.Log($"[Sytedex][AssetDetail] instances={InstanceCount} facades={FacadeCount} terminals={TerminalCount} planters={PlanterCount}");
        }

        private void Place(string name, Vector3 position)
        {
            var prefab = Resources.Load<GameObject>("Sytedex/CampusDetails/" + name);
            // A missing prefab throws, which ends Build before the log line; counts already taken
            // are kept.
            if (prefab == null) throw new InvalidOperationException("Missing campus detail prefab: " + name);
            Instantiate(prefab, position, Quaternion.identity, transform).name = name;
            InstanceCount++;
        }
    }
}
