// Stand-in for the Unity engine: Debug, Application, legacy Input and KeyCode, Physics, Collider, Rigidbody, attributes.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine;

public enum KeyCode
{
    None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, RightShift = 303, LeftShift, Mouse0 = 323, Mouse1, Mouse2,
}

public static class Input
{
    static readonly HashSet<KeyCode> held = new(), releaseAfterFrame = new();
    static HashSet<KeyCode> current = new(), previous = new();
    public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    public static void PressKey(KeyCode key) { held.Add(key); releaseAfterFrame.Add(key); }
    public static void ClickMouse(int button) => PressKey(KeyCode.Mouse0 + button);
    public static bool GetKey(KeyCode key) => current.Contains(key);
    public static bool GetKeyDown(KeyCode key) => current.Contains(key) && !previous.Contains(key);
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

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogWarning(object message, Object context) => LogWarning(message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
}

public static class Application
{
    public static void Quit() => EngineLoop.QuitRequested = true;
}

public enum ForceMode { Force = 0, Impulse = 1 }

public class Collider : Component { }

public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    /// <summary>
    /// Mass is ignored and the force only changes linearVelocity, whereas Unity divides by the
    /// body's mass.
    /// </summary>
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
    {
        var direction = transform.position - explosionPosition;
        if (explosionRadius > 0 && direction.magnitude > explosionRadius) return;
        float falloff = explosionRadius > 0 ? 1f - direction.magnitude / explosionRadius : 1f;
        direction.y += upwardsModifier;
        linearVelocity += (direction == Vector3.zero ? Vector3.up : direction.normalized) * explosionForce * falloff * (mode == ForceMode.Impulse ? 1f : 0.02f /* one fixed step */);
    }
}

public static class Physics
{
    /// <summary>
    /// layerMask is ignored, unlike Unity, which filters by layer. Distance is measured to each
    /// collider's transform position, not to its shape.
    /// </summary>
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
    {
        var hits = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, position) <= radius)
            .OrderBy(c => Vector3.Distance(c.transform.position, position)).Take(results.Length).ToArray();
        hits.CopyTo(results, 0);
        return hits.Length;
    }
}

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha, bool hdr = false) { } }
[AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } }
[AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent; }
