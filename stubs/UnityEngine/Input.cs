// Stand-in for the Unity engine (legacy UnityEngine.Input and the UnityEngine.InputSystem package): plain replacement so the game's scripts run outside the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), releaseAfterFrame = new();
        static HashSet<KeyCode> current = new(), previous = new();
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static void PressKey(KeyCode key) { held.Add(key); releaseAfterFrame.Add(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void ClickMouse(int button) => PressKey(KeyCode.Mouse0 + button);
        public static bool GetKey(KeyCode key) => current.Contains(key);
        public static bool GetKeyDown(KeyCode key) => current.Contains(key) && !previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !current.Contains(key) && previous.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        internal static bool WasHeld(KeyCode key) => previous.Contains(key);
        internal static void BeginFrame()
        {
            previous = current;
            previous.ExceptWith(releaseAfterFrame);
            current = new HashSet<KeyCode>(held);
            InputSystem.InputSystem.Frame(current.FirstOrDefault(k => !previous.Contains(k)));
        }
        internal static void EndFrame() { held.ExceptWith(releaseAfterFrame); releaseAfterFrame.Clear(); }
        internal static void Reset() { held.Clear(); releaseAfterFrame.Clear(); current = new(); previous = new(); InputSystem.InputSystem.Reset(); }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputControl
    {
        internal InputControl(KeyCode key) => name = key >= KeyCode.Mouse0 ? "Mouse/" + key : "Keyboard/" + key;
        public string name { get; }
        public string path => "/" + name;
        public override string ToString() => path;
        internal static KeyCode KeyOf(string bindingPath)
        {
            var control = bindingPath?.Substring(bindingPath.LastIndexOf('/') + 1) ?? "";
            if (control.Length == 1 && char.IsDigit(control[0])) return KeyCode.Alpha0 + (control[0] - '0');
            int mouse = Array.IndexOf(new[] { "leftButton", "rightButton", "middleButton" }, control);
            return mouse >= 0 ? KeyCode.Mouse0 + mouse : control == "enter" ? KeyCode.Return : Enum.TryParse(control.Replace("Ctrl", "Control"), true, out KeyCode key) ? key : KeyCode.None;
        }
    }

    public sealed class AnyButtonPressObservable
    {
        internal readonly List<Action<InputControl>> once = new();
        public IDisposable CallOnce(Action<InputControl> action) { once.Add(action); return new Subscription { dispose = () => once.Remove(action) }; }
        sealed class Subscription : IDisposable { internal Action dispose; public void Dispose() => dispose(); }
    }

    public static class InputSystem
    {
        public static readonly AnyButtonPressObservable onAnyButtonPress = new();
        internal static readonly List<InputAction> enabledActions = new();
        internal static void Reset() { onAnyButtonPress.once.Clear(); enabledActions.Clear(); }
        internal static void Frame(KeyCode firstDown)
        {
            var callbacks = onAnyButtonPress.once.ToArray();
            if (firstDown != KeyCode.None) onAnyButtonPress.once.Clear(); else callbacks = Array.Empty<Action<InputControl>>();
            foreach (var callback in callbacks) callback(new InputControl(firstDown));
            foreach (var action in enabledActions.ToArray()) action.Frame();
        }
    }

    public sealed class InputAction
    {
        internal readonly List<KeyCode> buttons = new();
        internal readonly List<(KeyCode key, string part)> parts = new();
        internal InputAction(string name) => this.name = name;
        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;
        public void Enable() { if (!enabled) InputSystem.enabledActions.Add(this); enabled = true; }
        public void Disable() { InputSystem.enabledActions.Remove(this); enabled = false; }
        IEnumerable<KeyCode> Keys => buttons.Concat(parts.Select(p => p.key));
        public bool IsPressed() => enabled && Keys.Any(Input.GetKey);
        public bool WasPressedThisFrame() => IsPressed() && !Keys.Any(Input.WasHeld);
        internal void Frame() { if (WasPressedThisFrame()) performed?.Invoke(new CallbackContext(this)); }
        public T ReadValue<T>() where T : struct
        {
            if (!enabled) return default;
            float part(string name) => parts.Any(p => p.part == name && Input.GetKey(p.key)) ? 1f : 0f;
            var vector = new Vector2(part("right") - part("left"), part("up") - part("down")).normalized;
            float axis = parts.Count > 0 ? vector.magnitude : buttons.Any(Input.GetKey) ? 1f : 0f;
            object value = typeof(T) == typeof(Vector2) ? vector : typeof(T) == typeof(float) ? axis : typeof(T) == typeof(bool) ? axis != 0 : default(T);
            return (T)value;
        }

        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action) => this.action = action;
            public InputAction action { get; }
            public bool performed => true;
            public T ReadValue<T>() where T : struct => action.ReadValue<T>();
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actionList = new();
        internal InputActionMap(string name) => this.name = name;
        public string name { get; }
        public IReadOnlyList<InputAction> actions => actionList;
        public bool enabled => actionList.Any(a => a.enabled);
        public void Enable() { foreach (var action in actionList) action.Enable(); }
        public void Disable() { foreach (var action in actionList) action.Disable(); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action '{actionNameOrId}'") : null);
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new();
        public IReadOnlyList<InputActionMap> actionMaps => maps;
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
            => maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)) ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action map '{nameOrId}'") : null);
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            var found = slash >= 0 ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1)) : maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a is not null);
            return found ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action '{actionNameOrId}'") : null);
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            string text(JsonElement e, string property) => e.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            bool flag(JsonElement e, string property) => e.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.True;
            IEnumerable<JsonElement> list(JsonElement e, string property) => e.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray() : Enumerable.Empty<JsonElement>();
            asset.name = text(document.RootElement, "name") ?? "";
            foreach (var mapJson in list(document.RootElement, "maps"))
            {
                var map = new InputActionMap(text(mapJson, "name"));
                asset.maps.Add(map);
                foreach (var actionJson in list(mapJson, "actions")) map.actionList.Add(new InputAction(text(actionJson, "name")));
                foreach (var binding in list(mapJson, "bindings"))
                {
                    var action = map.FindAction(text(binding, "action") ?? "");
                    var key = InputControl.KeyOf(text(binding, "path"));
                    if (action is null || flag(binding, "isComposite") || key == KeyCode.None) continue;
                    if (flag(binding, "isPartOfComposite")) action.parts.Add((key, text(binding, "name")?.ToLowerInvariant()));
                    else action.buttons.Add(key);
                }
            }
            return asset;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
