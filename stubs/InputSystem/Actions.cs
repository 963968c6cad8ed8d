// Stand-in for Unity's Input System: actions loaded from an .inputactions JSON file, read from the devices.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        // One binding: a single control, or a 2DVector composite with up/down/left/right parts.
        internal sealed class Binding
        {
            public IHostControl control;
            public Dictionary<string, ButtonControl> parts;
        }

        internal readonly string mapName;
        internal readonly List<Binding> bindings = new List<Binding>();
        public string name { get; }
        public bool enabled { get; private set; }

        internal InputAction(string mapName, string name) { this.mapName = mapName; this.name = name; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            var (vec, act) = enabled ? Evaluate(false) : (default, 0f);
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)vec;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)act;
            throw new InvalidOperationException($"Action '{name}' cannot be read as {typeof(TValue).Name}.");
        }

        public bool WasPressedThisFrame() => enabled && Pressed(false) && !Pressed(true);

        private bool Pressed(bool previous) => Evaluate(previous).actuation >= 0.5f;

        // The binding actuated most wins, as when several bound controls are in use at once.
        private (Vector2 value, float actuation) Evaluate(bool previous)
        {
            Vector2 best = default;
            float bestAct = 0f;
            foreach (var b in bindings)
            {
                float x, y;
                if (b.parts != null)
                {
                    x = Part(b, "right", previous) - Part(b, "left", previous);
                    y = Part(b, "up", previous) - Part(b, "down", previous);
                    float len = MathF.Sqrt(x * x + y * y);
                    if (len > 0f) { x /= len; y /= len; }
                }
                else if (b.control is ButtonControl button) { x = button.Value(previous); y = 0f; }
                else { var v = ((Vector2Control)b.control).Value(previous); x = v.x; y = v.y; }
                float act = MathF.Sqrt(x * x + y * y);
                if (act > bestAct) { bestAct = act; best = new Vector2(x, y); }
            }
            return (best, bestAct);
        }

        private static float Part(Binding b, string part, bool previous) =>
            b.parts.TryGetValue(part, out var c) ? c.Value(previous) : 0f;
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public static InputActionAsset FromJson(string json)
        {
            var asset = new InputActionAsset();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("name", out var assetName)) asset.name = assetName.GetString();
            foreach (var map in Items(root, "maps"))
            {
                string mapName = Str(map, "name");
                var byName = new Dictionary<string, InputAction>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in Items(map, "actions"))
                {
                    var action = new InputAction(mapName, Str(a, "name"));
                    byName[action.name] = action;
                    asset._actions.Add(action);
                }
                InputAction.Binding composite = null;
                foreach (var b in Items(map, "bindings"))
                {
                    string path = Str(b, "path"), actionName = Str(b, "action");
                    if (!byName.TryGetValue(actionName, out var action))
                        throw new FormatException($"Binding '{path}' names unknown action '{actionName}' in map '{mapName}'.");
                    if (Bool(b, "isComposite"))
                    {
                        if (!path.StartsWith("2DVector", StringComparison.OrdinalIgnoreCase))
                            throw new FormatException($"Composite '{path}' is not supported (only 2DVector).");
                        composite = new InputAction.Binding { parts = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase) };
                        action.bindings.Add(composite);
                        continue;
                    }
                    var control = InputHost.Find(path) ?? throw new FormatException($"Unknown control path '{path}'.");
                    if (Bool(b, "isPartOfComposite"))
                    {
                        if (composite == null || !(control is ButtonControl part))
                            throw new FormatException($"Composite part '{path}' must follow a composite and be a button.");
                        composite.parts[Str(b, "name")] = part;
                    }
                    else action.bindings.Add(new InputAction.Binding { control = control });
                }
            }
            return asset;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            string map = slash >= 0 ? actionNameOrId.Substring(0, slash) : null;
            string action = slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId;
            foreach (var a in _actions)
                if (string.Equals(a.name, action, StringComparison.OrdinalIgnoreCase) &&
                    (map == null || string.Equals(a.mapName, map, StringComparison.OrdinalIgnoreCase)))
                    return a;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'.");
            return null;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }

        private static IEnumerable<JsonElement> Items(JsonElement e, string prop) =>
            e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : new JsonElement[0];
        private static string Str(JsonElement e, string prop) => e.TryGetProperty(prop, out var v) ? v.GetString() : "";
        private static bool Bool(JsonElement e, string prop) => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.True;
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action };
    }
}
