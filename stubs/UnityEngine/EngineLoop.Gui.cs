// Stand-in for the input, IMGUI and render steps of Unity's player loop: queued input is applied
// at the start of the frame (and a left click on a collider under the pointer sends OnMouseDown);
// OnGUI runs once per event (Layout then each input event, then Layout and Repaint); the Repaint's
// drawing becomes the shown frame; the "this frame" input edges end with the frame.
// EngineHost.ScreenText gives the player program the text that frame showed.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal static partial class EngineLoop
    {
        internal static MonoBehaviour s_guiBehaviour;
        static readonly Dictionary<MonoBehaviour, int> s_guiDepth = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<MonoBehaviour, int> s_guiSlots = new Dictionary<MonoBehaviour, int>();
        static readonly List<Event> s_guiEvents = new List<Event>();

        internal static int GuiDepth(MonoBehaviour b) => b != null && s_guiDepth.TryGetValue(b, out int d) ? d : 0;

        internal static void SetGuiDepth(MonoBehaviour b, int depth)
        {
            if (b != null) s_guiDepth[b] = depth;
        }

        // An IMGUI event for this frame, at the pointer's position when it happened.
        internal static void QueueGuiEvent(Event e)
        {
            e.screenPosition = InputSystem.InputSystem.s_mouse._position;
            s_guiEvents.Add(e);
        }

        internal static void ResetGui()
        {
            s_guiDepth.Clear();
            s_guiSlots.Clear();
            s_guiEvents.Clear();
            s_guiBehaviour = null;
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            InputSystem.InputSystem.Reset();
            StandInRenderer.Reset();
            PrimitiveCreated = StandInRenderer.FinishPrimitive;
        }

        static partial void BeforeUpdate()
        {
            InputSystem.InputSystem.ApplyQueued();
            var mouse = InputSystem.InputSystem.s_mouse;
            if (mouse.buttons[0].wasPressedThisFrame) SendMouseDownUnderPointer(mouse._position);
        }

        // The ray from the main camera through the pointer; the first collider it hits gets
        // OnMouseDown.
        static void SendMouseDownUnderPointer(Vector2 guiPoint)
        {
            var camera = Camera.main;
            if (camera == null) return;
            float tan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (guiPoint.x / Mathf.Max(1, camera.pixelWidth) * 2f - 1f) * tan * camera.aspect;
            float y = (1f - guiPoint.y / Mathf.Max(1, camera.pixelHeight) * 2f) * tan;
            var direction = camera.transform.rotation * new Vector3(x, y, 1f).normalized;
            if (Physics.Raycast(camera.transform.position, direction, out var hit, camera.farClipPlane, -1, QueryTriggerInteraction.UseGlobal))
            {
                SendMouseDown(hit.collider);
            }
        }

        static partial void DispatchGui(List<MonoBehaviour> guiBehaviours)
        {
            GUI.s_drawn.Clear();
            var events = s_guiEvents.ToArray();
            s_guiEvents.Clear();
            foreach (var e in events)
            {
                RunGuiPass(guiBehaviours, NewEvent(EventType.Layout));
                RunGuiPass(guiBehaviours, e);
            }
            RunGuiPass(guiBehaviours, NewEvent(EventType.Layout));
            RunGuiPass(guiBehaviours, NewEvent(EventType.Repaint));
            Event.current = null;
            s_guiBehaviour = null;
        }

        static Event NewEvent(EventType type) => new Event { type = type, screenPosition = InputSystem.InputSystem.s_mouse._position };

        // Input goes to the topmost OnGUI (lowest GUI.depth) first; Repaint paints the bottom first.
        static void RunGuiPass(List<MonoBehaviour> guiBehaviours, Event e)
        {
            var ordered = new List<MonoBehaviour>(guiBehaviours);
            bool repaint = e.type == EventType.Repaint;
            var position = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < ordered.Count; i++)
            {
                position[ordered[i]] = i;
            }
            ordered.Sort((a, b) =>
            {
                int byDepth = repaint ? GuiDepth(b).CompareTo(GuiDepth(a)) : GuiDepth(a).CompareTo(GuiDepth(b));
                return byDepth != 0 ? byDepth : position[a].CompareTo(position[b]);
            });
            foreach (var b in ordered)
            {
                if (!Runs(b)) continue;
                if (!s_guiSlots.TryGetValue(b, out int slot))
                {
                    slot = s_guiSlots.Count + 1;
                    s_guiSlots[b] = slot;
                }
                s_guiBehaviour = b;
                GUI.BeginBehaviour(slot * 100000);
                Event.current = e;
                InvokeOnGui(b);
            }
        }

        static partial void RenderFrame()
        {
            StandInRenderer.Publish();
        }

        static partial void AfterFrame()
        {
            InputSystem.InputSystem.EndFrame();
        }
    }

    public static partial class EngineHost
    {
        // The text the last frame showed: IMGUI labels, buttons, boxes and fields drawn in its
        // Repaint, then enabled uGUI texts and world texts (TextMesh) in view; each with its screen rect (pixels, origin top left,
        // the coordinates StandInInput takes).
        public static IReadOnlyList<(Rect rect, string text)> ScreenText() => StandInRenderer.ScreenText();

        // The frame as the stand-in renderer draws it, written as a PNG file.
        public static void CaptureFrame(string path) => ScreenCapture.CaptureScreenshot(path);

        static partial void ResetScreenState()
        {
            EngineLoop.ResetGui();
        }
    }
}
