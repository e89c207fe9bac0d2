// Stand-in for the Unity engine: keyboard and mouse input. The legacy Input class and the Input
// System's Keyboard/Mouse read one input state, which the Player and the tests set through InputState.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>The one input state both input APIs read. Set by the Player and the tests.</summary>
    internal static class InputState
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static Vector2 s_mousePosition, s_mouseDelta, s_scroll;

        static readonly Dictionary<string, KeyCode> Aliases = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enter"] = KeyCode.Return, ["Esc"] = KeyCode.Escape, ["Shift"] = KeyCode.LeftShift,
            ["Ctrl"] = KeyCode.LeftControl, ["Control"] = KeyCode.LeftControl, ["Alt"] = KeyCode.LeftAlt,
            ["Up"] = KeyCode.UpArrow, ["Down"] = KeyCode.DownArrow, ["Left"] = KeyCode.LeftArrow, ["Right"] = KeyCode.RightArrow,
            ["NumpadEnter"] = KeyCode.KeypadEnter, ["LeftMouse"] = KeyCode.Mouse0, ["RightMouse"] = KeyCode.Mouse1, ["MiddleMouse"] = KeyCode.Mouse2,
        };

        /// <summary>The key a name stands for: a KeyCode name (any case), a digit, or Enter/Esc/Shift/Ctrl/Alt/Up/Down/Left/Right.</summary>
        internal static KeyCode Parse(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("No key name given");
            key = key.Trim();
            if (key.Length == 1 && char.IsDigit(key[0])) return KeyCode.Alpha0 + (key[0] - '0');
            if (Aliases.TryGetValue(key, out KeyCode alias)) return alias;
            if (char.IsLetter(key[0]) && Enum.TryParse(key, true, out KeyCode code) && Enum.IsDefined(typeof(KeyCode), code)) return code;
            throw new ArgumentException($"Unknown key '{key}'");
        }

        internal static void Press(string key) => Press(Parse(key));
        internal static void Release(string key) => Release(Parse(key));

        internal static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            if (s_held.Remove(key)) s_up.Add(key);
        }

        /// <summary>Moves the mouse; the move counts in the mouse delta of the next frame.</summary>
        internal static void SetMousePosition(Vector2 p)
        {
            s_mouseDelta += p - s_mousePosition;
            s_mousePosition = p;
        }

        /// <summary>Puts the mouse at p with no motion, as one already there.</summary>
        internal static void PlaceMouse(Vector2 p) => s_mousePosition = p;

        /// <summary>Scrolls the wheel (y = +1 is one notch up) for the next frame.</summary>
        internal static void SetScroll(Vector2 delta) => s_scroll += delta;

        internal static bool Held(KeyCode k) => s_held.Contains(k);
        internal static bool Down(KeyCode k) => s_down.Contains(k);
        internal static bool Up(KeyCode k) => s_up.Contains(k);
        internal static Vector2 MousePosition => s_mousePosition;
        internal static Vector2 MouseDelta => s_mouseDelta;
        internal static Vector2 Scroll => s_scroll;

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_mouseDelta = Vector2.zero;
            s_scroll = Vector2.zero;
        }

        internal static void Reset()
        {
            s_held.Clear();
            EndFrame();
            s_mousePosition = Vector2.zero;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputState.Held(key);
        public static bool GetKeyDown(KeyCode key) => InputState.Down(key);
        public static bool GetKeyUp(KeyCode key) => InputState.Up(key);
        public static bool GetMouseButton(int button) => InputState.Held(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => InputState.Down(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => InputState.Up(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => InputState.Scroll;

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return InputState.MouseDelta.x * 0.1f;
                case "Mouse Y": return InputState.MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return InputState.Scroll.y * 0.1f;
                // This stub gives -1, 0 or 1 at once; Unity's default Horizontal and Vertical axes
                // ramp toward those values over several frames, and only GetAxisRaw gives them
                // unsmoothed.
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow);
                default: throw new ArgumentException($"Input Axis {axisName} is not setup.");
            }
        }
        static float Axis(KeyCode a, KeyCode b) => InputState.Held(a) || InputState.Held(b) ? 1f : 0f;

        internal static void EndFrameInternal() => InputState.EndFrame();
        internal static void ResetInternal() => InputState.Reset();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly KeyCode[] _keys;
        internal ButtonControl(params KeyCode[] keys) { _keys = keys; }

        public bool isPressed => Any(InputState.Held);
        public bool wasPressedThisFrame => Any(InputState.Down);
        public bool wasReleasedThisFrame => Any(InputState.Up) && !isPressed;
        public float ReadValue() => isPressed ? 1f : 0f;

        bool Any(Func<KeyCode, bool> test)
        {
            foreach (var k in _keys) if (test(k)) return true;
            return false;
        }
    }

    public class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        /// <summary>
        /// Always a keyboard in this stub; in the Input System this is null when no keyboard device
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        static ButtonControl K(params KeyCode[] keys) => new ButtonControl(keys);

        public ButtonControl aKey { get; } = K(KeyCode.A);
        public ButtonControl bKey { get; } = K(KeyCode.B);
        public ButtonControl cKey { get; } = K(KeyCode.C);
        public ButtonControl dKey { get; } = K(KeyCode.D);
        public ButtonControl eKey { get; } = K(KeyCode.E);
        public ButtonControl fKey { get; } = K(KeyCode.F);
        public ButtonControl gKey { get; } = K(KeyCode.G);
        public ButtonControl hKey { get; } = K(KeyCode.H);
        public ButtonControl iKey { get; } = K(KeyCode.I);
        public ButtonControl jKey { get; } = K(KeyCode.J);
        public ButtonControl kKey { get; } = K(KeyCode.K);
        public ButtonControl lKey { get; } = K(KeyCode.L);
        public ButtonControl mKey { get; } = K(KeyCode.M);
        public ButtonControl nKey { get; } = K(KeyCode.N);
        public ButtonControl oKey { get; } = K(KeyCode.O);
        public ButtonControl pKey { get; } = K(KeyCode.P);
        public ButtonControl qKey { get; } = K(KeyCode.Q);
        public ButtonControl rKey { get; } = K(KeyCode.R);
        public ButtonControl sKey { get; } = K(KeyCode.S);
        public ButtonControl tKey { get; } = K(KeyCode.T);
        public ButtonControl uKey { get; } = K(KeyCode.U);
        public ButtonControl vKey { get; } = K(KeyCode.V);
        public ButtonControl wKey { get; } = K(KeyCode.W);
        public ButtonControl xKey { get; } = K(KeyCode.X);
        public ButtonControl yKey { get; } = K(KeyCode.Y);
        public ButtonControl zKey { get; } = K(KeyCode.Z);
        public ButtonControl enterKey { get; } = K(KeyCode.Return);
        public ButtonControl numpadEnterKey { get; } = K(KeyCode.KeypadEnter);
        public ButtonControl escapeKey { get; } = K(KeyCode.Escape);
        public ButtonControl tabKey { get; } = K(KeyCode.Tab);
        public ButtonControl spaceKey { get; } = K(KeyCode.Space);
        public ButtonControl backspaceKey { get; } = K(KeyCode.Backspace);
        public ButtonControl deleteKey { get; } = K(KeyCode.Delete);
        public ButtonControl shiftKey { get; } = K(KeyCode.LeftShift, KeyCode.RightShift);
        public ButtonControl leftShiftKey { get; } = K(KeyCode.LeftShift);
        public ButtonControl rightShiftKey { get; } = K(KeyCode.RightShift);
        public ButtonControl ctrlKey { get; } = K(KeyCode.LeftControl, KeyCode.RightControl);
        public ButtonControl altKey { get; } = K(KeyCode.LeftAlt, KeyCode.RightAlt);
        public ButtonControl upArrowKey { get; } = K(KeyCode.UpArrow);
        public ButtonControl downArrowKey { get; } = K(KeyCode.DownArrow);
        public ButtonControl leftArrowKey { get; } = K(KeyCode.LeftArrow);
        public ButtonControl rightArrowKey { get; } = K(KeyCode.RightArrow);
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control(() => InputState.MousePosition);
        public Vector2Control delta { get; } = new Vector2Control(() => InputState.MouseDelta);
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// Always a mouse in this stub; the Input System gives null when no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = new ButtonControl(KeyCode.Mouse2);
        public Vector2Control scroll { get; } = new Vector2Control(() => InputState.Scroll);
    }
}
