// Stand-in for Unity's UnityEngine input, time and screen statics and UnityEngine.InputSystem's Mouse (the engine,
// not rebuilt here): plain state the host sets each frame (SetKey, SetMousePosition, NextFrame, Time.SetFrame).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

        // Host side.
        /// <summary>Presses or releases a key; a press shows in GetKeyDown until NextFrame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) Down.Add(key);
            else if (!down) Held.Remove(key);
        }
        /// <summary>Pixels from the bottom-left of the screen, as in Unity.</summary>
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        /// <summary>Ends the frame's "down" edges.</summary>
        public static void NextFrame() { Down.Clear(); }
    }

    public static class Time
    {
        // Summed in doubles, so a long run's clock doesn't drift.
        private static double _time, _unscaledTime;
        public static float time => (float)_time;
        public static float unscaledTime => (float)_unscaledTime;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Host side: starts a new frame that lasts dt seconds.</summary>
        public static void SetFrame(float dt)
        {
            frameCount++;
            _unscaledTime += dt;
            deltaTime = dt;
            _time += dt;
        }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>The Input System's mouse, reading the same state as Input. Absent (null) unless the host sets current.</summary>
    public class Mouse
    {
        public static Mouse current { get; set; }
        public ButtonControl leftButton { get; } = new ButtonControl(0);
        public ButtonControl rightButton { get; } = new ButtonControl(1);
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly int _button;
        internal ButtonControl(int button) { _button = button; }
        public bool isPressed => Input.GetMouseButton(_button);
        public bool wasPressedThisFrame => Input.GetMouseButtonDown(_button);
    }

    public class Vector2Control
    {
        public Vector2 ReadValue() => Input.mousePosition;
    }
}
