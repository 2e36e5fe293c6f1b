// Stand-in for Unity's player loop, Time and Input: the host drives frames (Start, FixedUpdate, Update, coroutines, LateUpdate, end-of-frame Destroy) and presses keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<MonoBehaviour> s_behaviours = new();
        static readonly List<(Object obj, float due)> s_destroys = new();
        static bool s_headless;

        public static bool Headless { get => s_headless; set => s_headless = value; }
        // The object whose children stand for assets (prefabs): look-ups on them go by activeSelf, though the root is inactive.
        public static GameObject AssetRoot { get; set; }

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void Unregister(MonoBehaviour mb) => s_behaviours.Remove(mb);
        internal static void ScheduleDestroy(Object obj, float due) => s_destroys.Add((obj, due));

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);

        public static void Frame(float deltaTime = 0.02f)
        {
            // FixedUpdate runs exactly once per Frame, with fixedDeltaTime equal to the frame's
            // delta, unlike Unity, which runs FixedUpdate zero or more times per frame on its own
            // fixed step.
            Time.deltaTime = Time.fixedDeltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Time.frameCount++;
            Input.NextFrame();
            var all = s_behaviours.ToArray();
            foreach (var b in all)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Messages.Send(b, "Start"); }
            Call(all, "FixedUpdate");
            Call(all, "Update");
            Coroutines(all);
            Animator.UpdateAll(deltaTime);
            Call(all, "LateUpdate");
            EndOfFrame();
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            var end = Time.time + seconds - deltaTime * 0.001f;
            do Frame(deltaTime); while (Time.time < end);
        }

        public static void Clear()
        {
            foreach (var go in GameObject.s_all.ToArray())
                if (!go.m_destroyed && go.transform.parent is null) go.DestroyNow();
            s_destroys.Clear();
        }

        static void Call(MonoBehaviour[] all, string message)
        {
            foreach (var b in all)
                if (b.m_started && b.isActiveAndEnabled && Messages.Has(b, message)) Messages.Send(b, message);
        }

        static void Coroutines(MonoBehaviour[] all)
        {
            foreach (var b in all)
            {
                if (b.m_coroutines.Count == 0) continue;
                foreach (var c in b.m_coroutines.ToArray())
                {
                    if (c.done || b.m_destroyed || !b.m_gameObject.activeInHierarchy) continue;
                    if (!c.Ready()) continue;
                    c.Step();
                    if (c.done) b.m_coroutines.Remove(c);
                }
            }
        }

        static void EndOfFrame()
        {
            for (int i = 0; i < s_destroys.Count; i++)
            {
                var (obj, due) = s_destroys[i];
                if (due > Time.time) continue;
                s_destroys.RemoveAt(i--);
                if (!obj.m_destroyed) obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        // Kept as a double so long runs don't drift; read as float like the engine's.
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedTime => time;
        /// <summary>
        /// Setting this has no lasting effect, because every Host.Frame overwrites it with that
        /// frame's delta, whereas in Unity it sets the fixed step used by the physics loop.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_pending = new(), s_down = new(), s_up = new();
        static readonly HashSet<KeyCode> s_changed = new();

        internal static void Set(KeyCode key, bool down) { if (down) s_pending.Add(key); else s_pending.Remove(key); s_changed.Add(key); }

        internal static void NextFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (var k in s_changed)
            {
                bool now = s_pending.Contains(k), was = s_held.Contains(k);
                if (now && !was) { s_held.Add(k); s_down.Add(k); }
                else if (!now && was) { s_held.Remove(k); s_up.Add(k); }
            }
            s_changed.Clear();
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }
}
