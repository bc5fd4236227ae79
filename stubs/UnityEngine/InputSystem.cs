// Stand-in for Unity's Input System package (UnityEngine.InputSystem and its Controls, LowLevel and
// Utilities namespaces): a keyboard and a mouse as devices with button and vector controls. State
// events queued by the game (QueueStateEvent) or by the player program (StandInInput) are applied at
// the start of the next frame, which gives the "pressed/released this frame" edges.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only the keys the game uses exist here, numbered from 0 in this order, so their values
    /// differ from Unity's much longer Key enum.
    /// </summary>
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        A,
        D,
        E,
        H,
        M,
        Q,
        R,
        S,
        W,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        LeftShift,
        RightShift,
        Escape
    }

    public class InputControl
    {
        internal InputDevice _device;

        public InputDevice device => _device;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public string name { get; internal set; }

        public virtual void MakeCurrent()
        {
        }

        // Disabling a device drops its state, so nothing stays held.
        internal virtual void ResetState()
        {
        }

        // Ends the frame: the "this frame" edges and the mouse delta fall back.
        internal virtual void EndFrame()
        {
        }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;

        public Keyboard()
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[keys.Length];
            foreach (var key in keys)
            {
                _keys[(int)key] = new KeyControl { keyCode = key, _device = this };
            }
        }

        public static Keyboard current { get; private set; }

        internal KeyControl this[Key key] => _keys[(int)key];

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl hKey => this[Key.H];
        public KeyControl mKey => this[Key.M];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];

        public override void MakeCurrent()
        {
            current = this;
        }

        // There is no input method editor here; text reaches IMGUI through StandInInput.Type.
        public void SetIMEEnabled(bool enabled)
        {
        }

        // A state event gives the full set of held keys: keys not in it are released.
        internal void Apply(KeyboardState state)
        {
            for (int i = 1; i < _keys.Length; i++)
            {
                _keys[i].Set(state.IsKeyDown((Key)i));
            }
        }

        internal override void ResetState()
        {
            Apply(default);
        }

        internal override void EndFrame()
        {
            foreach (var key in _keys)
            {
                key.EndFrame();
            }
        }

        internal static void ClearCurrent(Keyboard removed)
        {
            if (current != removed) return;
            current = null;
            foreach (var device in InputSystem.s_devices)
            {
                if (device is Keyboard keyboard) current = keyboard;
            }
        }
    }

    /// <summary>
    /// Unity's Pointer exposes position as a public Vector2Control with its origin at the bottom
    /// left; this stub keeps only an internal top-left point and offers no position control.
    /// </summary>
    public class Pointer : InputDevice
    {
        // Where the pointer is, in IMGUI screen coordinates (origin top left).
        internal Vector2 _position;

        public DeltaControl delta { get; }

        public Pointer()
        {
            delta = new DeltaControl { _device = this };
        }
    }

    /// <summary>
    /// Only three unnamed buttons and delta exist here, with no leftButton, rightButton,
    /// middleButton or scroll control as Unity's Mouse has.
    /// </summary>
    public class Mouse : Pointer
    {
        // Left, right, middle, as IMGUI numbers them.
        internal readonly ButtonControl[] buttons;

        public Mouse()
        {
            buttons = new[] { new ButtonControl { _device = this }, new ButtonControl { _device = this }, new ButtonControl { _device = this } };
        }

        public static Mouse current { get; private set; }

        public override void MakeCurrent()
        {
            current = this;
        }

        internal override void ResetState()
        {
            delta._value = Vector2.zero;
            foreach (var button in buttons)
            {
                button.Set(false);
            }
        }

        internal override void EndFrame()
        {
            delta._value = Vector2.zero;
            foreach (var button in buttons)
            {
                button.EndFrame();
            }
        }

        internal static void ClearCurrent(Mouse removed)
        {
            if (current != removed) return;
            current = null;
            foreach (var device in InputSystem.s_devices)
            {
                if (device is Mouse mouse) current = mouse;
            }
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> s_devices = new List<InputDevice>();
        // Queued state changes, applied in order at the start of the next frame.
        static readonly List<Action> s_queue = new List<Action>();

        // The machine's own keyboard and mouse, which StandInInput drives.
        internal static readonly Keyboard s_keyboard = AddDevice<Keyboard>("Keyboard");
        internal static readonly Mouse s_mouse = AddDevice<Mouse>("Mouse");

        static InputSystem()
        {
            s_keyboard.MakeCurrent();
            s_mouse.MakeCurrent();
        }

        // Engine start: only the machine's keyboard and mouse, enabled, current and at rest.
        internal static void Reset()
        {
            lock (s_queue)
            {
                s_queue.Clear();
            }
            foreach (var device in s_devices.ToArray())
            {
                if (device != s_keyboard && device != s_mouse) RemoveDevice(device);
            }
            foreach (var device in s_devices)
            {
                device.enabled = true;
                device.ResetState();
                device.EndFrame();
            }
            s_mouse._position = Vector2.zero;
            s_keyboard.MakeCurrent();
            s_mouse.MakeCurrent();
        }

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_devices.ToArray());

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice { name = name ?? typeof(TDevice).Name, added = true };
            s_devices.Add(device);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !s_devices.Remove(device)) return;
            device.added = false;
            device.ResetState();
            if (device is Keyboard keyboard) Keyboard.ClearCurrent(keyboard);
            if (device is Mouse mouse) Mouse.ClearCurrent(mouse);
        }

        public static void EnableDevice(InputDevice device)
        {
            device.enabled = true;
        }

        /// <summary>
        /// keepSendingEvents is ignored here; in Unity it lets a disabled device keep sending
        /// events.
        /// </summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            device.enabled = false;
            device.ResetState();
        }

        /// <summary>
        /// Only a KeyboardState sent to a Keyboard has any effect in this stub: any other device or
        /// state struct is queued and then does nothing, and time is ignored. Unity writes any
        /// state struct whose format matches the device.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            Queue(() =>
            {
                if (device is Keyboard keyboard && state is KeyboardState keys) keyboard.Apply(keys);
            }, device);
        }

        // An event for a removed or disabled device is dropped when it is applied.
        internal static void Queue(Action apply, InputDevice device)
        {
            lock (s_queue)
            {
                s_queue.Add(() =>
                {
                    if (device.added && device.enabled) apply();
                });
            }
        }

        // Frame start: applies what was queued since the last frame.
        internal static void ApplyQueued()
        {
            Action[] pending;
            lock (s_queue)
            {
                pending = s_queue.ToArray();
                s_queue.Clear();
            }
            foreach (var apply in pending)
            {
                apply();
            }
        }

        internal static void EndFrame()
        {
            foreach (var device in s_devices)
            {
                device.EndFrame();
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float _value;

        public override float ReadValue() => _value;
    }

    public class ButtonControl : AxisControl
    {
        bool _pressedThisFrame;
        bool _releasedThisFrame;

        public bool isPressed => _value > 0.5f;
        public bool wasPressedThisFrame => _pressedThisFrame;
        public bool wasReleasedThisFrame => _releasedThisFrame;

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            _value = down ? 1f : 0f;
            if (down) _pressedThisFrame = true;
            else _releasedThisFrame = true;
        }

        internal void EndFrame()
        {
            _pressedThisFrame = false;
            _releasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;

        public override Vector2 ReadValue() => _value;
    }

    public class DeltaControl : Vector2Control
    {
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct KeyboardState
    {
        readonly Key[] _pressed;

        public KeyboardState(params Key[] pressedKeys)
        {
            _pressed = pressedKeys;
        }

        internal bool IsKeyDown(Key key) => _pressed != null && Array.IndexOf(_pressed, key) >= 0;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _items;

        internal ReadOnlyArray(TValue[] items)
        {
            _items = items;
        }

        public int Count => _items?.Length ?? 0;

        public TValue this[int index] => _items[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? Array.Empty<TValue>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
