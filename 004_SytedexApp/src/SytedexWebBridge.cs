/*
 * Creates one persistent host object at startup whose public methods act as string-callable entry
 * points. They set the language and lock the cursor only when no overlay is showing. Session
 * events and a status snapshot are written to the log as prefixed JSON lines. ReadStatus also runs
 * on each language change while the component is enabled.
 */
using System.Linq;
using UnityEngine;
using Sytedex.Scenario;

namespace Sytedex.App
{
    public sealed class SytedexWebBridge : MonoBehaviour
    {
        /// <summary>
        /// The subscription is removed on disable, so a disabled bridge does not react to language
        /// changes.
        /// </summary>
        void OnEnable() { SytedexLanguage.Changed += ReadStatus; }
        void OnDisable() { SytedexLanguage.Changed -= ReadStatus; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The page calls the bridge by its object's name, so it lives once, across scene loads.
            var host = new GameObject(nameof(SytedexWebBridge));
            DontDestroyOnLoad(host);
            host.AddComponent<SytedexWebBridge>();
        }

        public void SetLanguage(string language) { SytedexLanguage.Set(language); }

        public void FocusGameplay()
        {
            // A missing HUD controller counts as an overlay being visible. A missing episode menu
            // counts as hidden.
            bool overlayVisible = Time.timeScale <= 0f
                || (FindFirstObjectByType<EpisodeSelectionMenu>()?.Visible ?? false)
                || (FindFirstObjectByType<CoolRankVerticalSliceController>()?.IsHudVisible ?? true);
            if (overlayVisible) return;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public void ExportSession()
        {
            var logger = FindFirstObjectByType<SytedexBootstrap>()?.Telemetry;
            if (logger == null) return;
            // Serializes each event to JSON, one per line, with a trailing newline. An empty event
            // list logs just "\n".
            string csv = string.Join("\n", logger.SessionEvents.Select(e => Newtonsoft.Json.JsonConvert.SerializeObject(e))) + "\n";
            Debug.Log("[Sytedex] SESSION:" + csv);
        }

        public void ReadStatus()
        {
            var appeal = FindFirstObjectByType<AppealQueueController>();
            var telemetry = FindFirstObjectByType<SytedexBootstrap>()?.Telemetry;
            // mode is 2 when an AppealQueueController exists and 1 otherwise. phase is null
            // without an appeal game, and events is 0 without telemetry.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new {
                language = SytedexLanguage.Code,
                mode = appeal != null ? 2 : 1,
                phase = appeal?.Game?.Phase.ToString(),
                complete = appeal?.Game?.Complete ?? false,
                events = telemetry?.SessionEvents.Count ?? 0
            });
            Debug.Log("[Sytedex] STATUS:" + json);
        }
    }
}
