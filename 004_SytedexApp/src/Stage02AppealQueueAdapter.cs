/*
 * Installs the Stage 02 appeal queue content into the scene. After the first scene loads,
 * EnsureInstalled checks that the active scene is named Stage02AppealQueue and that no adapter
 * exists yet, then creates one GameObject holding this adapter. Its Awake adds the
 * AppealQueueWing, builds it, and only then adds the AppealQueueController, so both sit on that
 * same GameObject. The negative execution order makes this script's callbacks run ahead of
 * default-order scripts.
 */
using Sytedex.Ethics;
using Sytedex.Scenario;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Sytedex.App
{
    /// <summary>
    /// Installs the appeal queue wing and its controller in the Stage 02 scene.
    /// </summary>
    [DefaultExecutionOrder(-8400)]
    public sealed class Stage02AppealQueueAdapter : MonoBehaviour
    {
        private static readonly Color Ink = new Color(0.018f, 0.055f, 0.072f, 1);
        private static readonly Color Accent = new Color(0.16f, 0.86f, 0.9f, 1);
        private static readonly Color Warm = new Color(1, 0.68f, 0.18f, 1);

        /// <summary>
        /// Unity calls this once, after the first scene has loaded at startup; later scene loads do
        /// not re-run it, so installing into a scene loaded afterwards needs another
        /// EnsureInstalled call.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForStage02() => EnsureInstalled();

        public static void EnsureInstalled()
        {
            var scene = SceneManager.GetActiveScene();
            // The name must match exactly, with ordinal comparison, so case or whitespace
            // differences skip installation.
            if (!string.Equals(scene.name, "Stage02AppealQueue", System.StringComparison.Ordinal)) return;
            // Makes repeated calls idempotent: a second call in the same scene finds the existing
            // active adapter and stops, so the wing is not built twice.
            if (FindFirstObjectByType<Stage02AppealQueueAdapter>() != null) return;
            var go = new GameObject("Stage 02 Appeal Queue Adapter");
            // On an active GameObject, AddComponent runs Awake straight away, so the wing and
            // controller exist before EnsureInstalled returns.
            go.AddComponent<Stage02AppealQueueAdapter>();
        }

        private void Awake()
        {
            // The wing is added and built before the controller component is added, so the
            // controller's own Awake runs against an already built wing.
            gameObject.AddComponent<AppealQueueWing>().Build();
            gameObject.AddComponent<AppealQueueController>();
        }

        private static void CreateStageMarker()
        {
            var marker = new GameObject("Stage 02 Appeal Queue Marker");
            marker.transform.position = new Vector3(0, 2.35f, 5.08f);
            marker.transform.rotation = Quaternion.Euler(0, 180, 0);
            var label = marker.AddComponent<TextMesh>();
            label.text = "STAGE 02  /  APPEAL QUEUE\nCONTEXT BEFORE CLASSIFICATION";
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.characterSize = 0.026f;
            label.fontSize = 54;
            label.color = Accent;
            label.richText = false;
        }

        private static void CreateQueueLegend()
        {
            var legend = new GameObject("Stage 02 Queue Legend");
            legend.transform.position = new Vector3(0, 1.78f, 5.04f);
            legend.transform.rotation = Quaternion.Euler(0, 180, 0);
            var label = legend.AddComponent<TextMesh>();
            label.text = "APPEAL INTAKE  |  REVIEW TRIGGER  |  INDEPENDENT ROUTE";
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.characterSize = 0.016f;
            label.fontSize = 32;
            label.color = Warm;
            label.richText = false;
        }
    }
}
