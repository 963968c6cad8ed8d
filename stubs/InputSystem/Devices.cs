// Stand-in for Unity's Input System: keyboard, gamepad and mouse whose controls follow what the host presses.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    internal interface IHostControl { void Commit(); void Clear(); }

    // A press and a release queued between two frames become one frame pressed, then one frame released.
    public class ButtonControl : IHostControl
    {
        private readonly Queue<bool> _pending = new Queue<bool>();
        private bool _cur, _prev, _target;
        public bool isPressed => _cur;
        public bool wasPressedThisFrame => _cur && !_prev;
        public bool wasReleasedThisFrame => !_cur && _prev;
        internal float Value(bool previous) => (previous ? _prev : _cur) ? 1f : 0f;
        internal void HostSet(bool down) { if (_target != down) { _pending.Enqueue(down); _target = down; } }
        internal void Derive(bool down) { _prev = _cur; _cur = _target = down; }
        void IHostControl.Commit() { _prev = _cur; if (_pending.Count > 0) _cur = _pending.Dequeue(); }
        void IHostControl.Clear() { _pending.Clear(); _cur = _prev = _target = false; }
    }

    public class Vector2Control : IHostControl
    {
        private Vector2 _cur, _prev, _next;
        public Vector2 ReadValue() => _cur;
        internal Vector2 Value(bool previous) => previous ? _prev : _cur;
        internal void HostSet(Vector2 v) => _next = v;
        void IHostControl.Commit() { _prev = _cur; _cur = _next; }
        void IHostControl.Clear() => _cur = _prev = _next = default;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        internal readonly Dictionary<string, IHostControl> controls = new Dictionary<string, IHostControl>(StringComparer.OrdinalIgnoreCase);
        public ButtonControl anyKey { get; } = new ButtonControl();
        public ButtonControl spaceKey => Key("space");
        public ButtonControl tabKey => Key("tab");
        public ButtonControl enterKey => Key("enter");
        public ButtonControl escapeKey => Key("escape");
        public ButtonControl backspaceKey => Key("backspace");
        public ButtonControl wKey => Key("w");
        public ButtonControl sKey => Key("s");
        public ButtonControl eKey => Key("e");
        public ButtonControl upArrowKey => Key("upArrow");
        public ButtonControl downArrowKey => Key("downArrow");

        private Keyboard()
        {
            var names = new List<string> { "space", "enter", "tab", "escape", "backspace", "leftShift", "rightShift",
                "leftCtrl", "rightCtrl", "leftAlt", "rightAlt", "upArrow", "downArrow", "leftArrow", "rightArrow" };
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            for (int i = 0; i <= 9; i++) names.Add("digit" + i);
            foreach (var n in names) controls[n] = new ButtonControl();
        }

        private ButtonControl Key(string name) => (ButtonControl)controls[name];

        internal void Commit()
        {
            bool any = false;
            foreach (var c in controls.Values) { c.Commit(); any |= ((ButtonControl)c).isPressed; }
            anyKey.Derive(any);
        }

        internal void Clear() { foreach (var c in controls.Values) c.Clear(); ((IHostControl)anyKey).Clear(); }
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        internal readonly Dictionary<string, IHostControl> controls = new Dictionary<string, IHostControl>(StringComparer.OrdinalIgnoreCase);
        public ButtonControl buttonSouth => (ButtonControl)controls["buttonSouth"];
        public ButtonControl buttonNorth => (ButtonControl)controls["buttonNorth"];
        public ButtonControl leftShoulder => (ButtonControl)controls["leftShoulder"];
        public ButtonControl startButton => (ButtonControl)controls["start"];

        private Gamepad()
        {
            foreach (var n in new[] { "buttonSouth", "buttonNorth", "buttonEast", "buttonWest", "leftShoulder", "rightShoulder", "start", "select" })
                controls[n] = new ButtonControl();
            controls["leftStick"] = new Vector2Control();
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        internal readonly Dictionary<string, IHostControl> controls = new Dictionary<string, IHostControl>(StringComparer.OrdinalIgnoreCase);
        public ButtonControl leftButton => (ButtonControl)controls["leftButton"];
        public ButtonControl rightButton => (ButtonControl)controls["rightButton"];
        public Vector2Control position => (Vector2Control)controls["position"];

        private Mouse()
        {
            controls["leftButton"] = new ButtonControl();
            controls["rightButton"] = new ButtonControl();
            controls["middleButton"] = new ButtonControl();
            controls["position"] = new Vector2Control();
        }
    }

    // Host side: control paths such as "<Keyboard>/space", "<Gamepad>/buttonSouth", "<Mouse>/rightButton",
    // or a bare key name ("space", "leftShift") meaning the keyboard key.
    public static class InputHost
    {
        public static void Press(string control) => Resolve<ButtonControl>(control).HostSet(true);
        public static void Release(string control) => Resolve<ButtonControl>(control).HostSet(false);
        public static void SetMousePosition(Vector2 position) => Mouse.current.position.HostSet(position);

        internal static void BeginFrame()
        {
            Keyboard.current.Commit();
            foreach (var c in Gamepad.current.controls.Values) c.Commit();
            foreach (var c in Mouse.current.controls.Values) c.Commit();
        }

        internal static void ResetState()
        {
            Keyboard.current.Clear();
            foreach (var c in Gamepad.current.controls.Values) c.Clear();
            foreach (var c in Mouse.current.controls.Values) c.Clear();
        }

        internal static IHostControl Find(string path)
        {
            string device = "Keyboard", name = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf(">/", StringComparison.Ordinal);
                if (close < 0) return null;
                device = path.Substring(1, close - 1);
                name = path.Substring(close + 2);
            }
            Dictionary<string, IHostControl> controls =
                device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current.controls :
                device.Equals("Gamepad", StringComparison.OrdinalIgnoreCase) ? Gamepad.current.controls :
                device.Equals("Mouse", StringComparison.OrdinalIgnoreCase) ? Mouse.current.controls : null;
            return controls != null && controls.TryGetValue(name, out var c) ? c : null;
        }

        private static T Resolve<T>(string path) where T : class, IHostControl =>
            Find(path) as T ?? throw new ArgumentException($"No {typeof(T).Name} at control path '{path}'.");
    }
}
