// Stand-in for the Unity engine: the Input System package (UnityEngine.InputSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace UnityEngine.InputSystem;

public sealed class InputControl
{
    /// <summary>
    /// Names come from KeyCode, so the left mouse button reads "Mouse/Mouse0", where the Input
    /// System calls it "Mouse/leftButton".
    /// </summary>
    internal InputControl(KeyCode key) => name = key >= KeyCode.Mouse0 ? "Mouse/" + key : "Keyboard/" + key;
    public string name { get; }
    public string path => "/" + name;
    public override string ToString() => path;
    internal static KeyCode KeyOf(string bindingPath)
    {
        var control = bindingPath?.Substring(bindingPath.LastIndexOf('/') + 1) ?? "";
        if (control.Length == 1 && char.IsDigit(control[0])) return KeyCode.Alpha0 + (control[0] - '0');
        int mouse = Array.IndexOf(new[] { "leftButton", "rightButton", "middleButton" }, control);
        return mouse >= 0 ? KeyCode.Mouse0 + mouse : control == "enter" ? KeyCode.Return : Enum.TryParse(control, true, out KeyCode key) ? key : KeyCode.None;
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
        var callbacks = firstDown == KeyCode.None ? Array.Empty<Action<InputControl>>() : onAnyButtonPress.once.ToArray();
        if (callbacks.Length > 0) onAnyButtonPress.once.Clear();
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
    IEnumerable<KeyCode> Keys => buttons.Concat(parts.Select(p => p.key));
    public bool IsPressed() => enabled && Keys.Any(Input.GetKey);
    public bool WasPressedThisFrame() => IsPressed() && !Keys.Any(Input.WasHeld);
    internal void Frame() { if (WasPressedThisFrame()) performed?.Invoke(default); }
    public T ReadValue<T>() where T : struct
    {
        if (!enabled) return default;
        float part(string name) => parts.Any(p => p.part == name && Input.GetKey(p.key)) ? 1f : 0f;
        var vector = new Vector2(part("right") - part("left"), part("up") - part("down")).normalized;
        float axis = parts.Count > 0 ? vector.magnitude : buttons.Any(Input.GetKey) ? 1f : 0f;
        object value = typeof(T) == typeof(Vector2) ? vector : typeof(T) == typeof(float) ? axis : typeof(T) == typeof(bool) ? axis != 0 : default(T);
        return (T)value;
    }

    /// <summary>
    /// This carries no data, unlike the Input System's CallbackContext, which exposes the action,
    /// control and value.
    /// </summary>
    public readonly struct CallbackContext { }
}

public sealed class InputActionMap
{
    internal readonly List<InputAction> actionList = new();
    internal InputActionMap(string name) => this.name = name;
    public string name { get; }
    public void Enable() { foreach (var action in actionList) action.Enable(); }
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        => actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action '{actionNameOrId}'") : null);
}

public class InputActionAsset : ScriptableObject
{
    readonly List<InputActionMap> maps = new();
    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        => maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)) ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action map '{nameOrId}'") : null);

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
