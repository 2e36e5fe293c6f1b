// Stand-in for Unity's player loop, Time and Input: the host drives frames (Start, FixedUpdate, Update, coroutines, LateUpdate, end-of-frame Destroy) and presses keys.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Host
    {
        internal sealed class Invocation { public string method; public float due, repeat; }

        static readonly List<MonoBehaviour> s_behaviours = new();
        static readonly List<(Object obj, float due)> s_destroys = new();
        static bool s_headless;

        public static bool Headless { get => s_headless; set => s_headless = value; }

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void Unregister(MonoBehaviour mb) => s_behaviours.Remove(mb);
        internal static void ScheduleDestroy(Object obj, float due) => s_destroys.Add((obj, due));

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);

        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.fixedTime = Time.time; Time.timeSinceLevelLoad += deltaTime;
            Time.frameCount++;
            Input.NextFrame();
            var all = s_behaviours.ToArray();
            foreach (var b in all)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Messages.Send(b, "Start"); }
            Call(all, "FixedUpdate", true);
            Coroutines(all, 1);
            Call(all, "Update", false);
            Invokes(all);
            Coroutines(all, 0);
            Animator.UpdateAll(deltaTime);
            Call(all, "LateUpdate", false);
            Coroutines(all, 2);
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

        static void Call(MonoBehaviour[] all, string message, bool fixedStep)
        {
            foreach (var b in all)
                if (b.m_started && b.isActiveAndEnabled && Messages.Has(b, message)) Messages.Send(b, message);
        }

        // kind 0: after Update (null, WaitForSeconds, nested, other coroutines), 1: WaitForFixedUpdate, 2: WaitForEndOfFrame.
        static void Coroutines(MonoBehaviour[] all, int kind)
        {
            foreach (var b in all)
            {
                if (b.m_coroutines.Count == 0) continue;
                foreach (var c in b.m_coroutines.ToArray())
                {
                    if (c.done || b.m_destroyed || !b.m_gameObject.activeInHierarchy) continue;
                    var k = c.WaitsForFixedUpdate ? 1 : c.WaitsForEndOfFrame ? 2 : 0;
                    if (k != kind || !c.Ready()) continue;
                    c.Step();
                    if (c.done) b.m_coroutines.Remove(c);
                }
            }
        }

        static void Invokes(MonoBehaviour[] all)
        {
            foreach (var b in all)
            {
                if (b.m_invokes.Count == 0 || b.m_destroyed || !b.m_gameObject.activeInHierarchy) continue;
                foreach (var i in b.m_invokes.ToArray())
                {
                    if (Time.time < i.due) continue;
                    if (i.repeat > 0) i.due += i.repeat; else b.m_invokes.Remove(i);
                    Messages.Send(b, i.method);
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
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeSinceLevelLoad { get; internal set; }
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => time;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_pending = new(), s_down = new(), s_up = new();
        static readonly HashSet<KeyCode> s_changed = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        public static string inputString => "";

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
        public static bool GetKey(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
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
