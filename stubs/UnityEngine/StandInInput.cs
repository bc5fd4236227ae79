// Stand-in only (Unity has no such class): the player program's hands on the stand-in's keyboard
// and mouse. Each call is queued like InputSystem.QueueStateEvent and applied at the start of the
// next frame: Input System controls change (with their "this frame" edges) and the IMGUI events
// that go with it (MouseDown, MouseUp, KeyDown, ScrollWheel) reach OnGUI in that frame.
// Screen points are in pixels with the origin at the top left, as EngineHost.ScreenText gives them.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class StandInInput
    {
        static Keyboard KeyboardDevice => InputSystem.InputSystem.s_keyboard;
        static Mouse MouseDevice => InputSystem.InputSystem.s_mouse;

        public static void PressKey(Key key)
        {
            InputSystem.InputSystem.Queue(() =>
            {
                KeyboardDevice[key].Set(true);
                // Enter is also a Return key event for IMGUI, as the one-line fields expect.
                if (key == Key.Enter) EngineLoop.QueueGuiEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
            }, KeyboardDevice);
        }

        public static void ReleaseKey(Key key)
        {
            InputSystem.InputSystem.Queue(() => KeyboardDevice[key].Set(false), KeyboardDevice);
        }

        // Moves the pointer; the move is also the mouse delta of that frame (mouse look).
        public static void MoveMouse(Vector2 screenPoint)
        {
            InputSystem.InputSystem.Queue(() =>
            {
                var from = MouseDevice._position;
                MouseDevice.delta._value += new Vector2(screenPoint.x - from.x, from.y - screenPoint.y);
                MouseDevice._position = screenPoint;
            }, MouseDevice);
        }

        // Buttons: 0 left, 1 right, 2 middle.
        public static void PressMouseButton(int button = 0)
        {
            InputSystem.InputSystem.Queue(() =>
            {
                MouseDevice.buttons[button].Set(true);
                EngineLoop.QueueGuiEvent(new Event { type = EventType.MouseDown, button = button });
            }, MouseDevice);
        }

        public static void ReleaseMouseButton(int button = 0)
        {
            InputSystem.InputSystem.Queue(() =>
            {
                MouseDevice.buttons[button].Set(false);
                EngineLoop.QueueGuiEvent(new Event { type = EventType.MouseUp, button = button });
            }, MouseDevice);
        }

        // Move, press and release in one frame: an IMGUI button under the point returns true.
        public static void Click(Vector2 screenPoint)
        {
            MoveMouse(screenPoint);
            PressMouseButton(0);
            ReleaseMouseButton(0);
        }

        // Positive lines scroll a scroll view down.
        public static void Scroll(float lines)
        {
            InputSystem.InputSystem.Queue(() => EngineLoop.QueueGuiEvent(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, lines) }), MouseDevice);
        }

        // Each character reaches the focused IMGUI text field as a KeyDown event; '\n' is Return
        // and '\b' is Backspace.
        public static void Type(string text)
        {
            foreach (char c in text ?? "")
            {
                var e = c == '\n' ? new Event { type = EventType.KeyDown, keyCode = KeyCode.Return, character = '\n' }
                    : new Event { type = EventType.KeyDown, character = c };
                InputSystem.InputSystem.Queue(() => EngineLoop.QueueGuiEvent(e), KeyboardDevice);
            }
        }
    }
}
