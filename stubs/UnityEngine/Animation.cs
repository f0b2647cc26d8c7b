// Stand-in for the Unity engine: Animator parameters.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine;

public class Animator : Behaviour
{
    readonly Dictionary<int, float> _floats = new();
    readonly Dictionary<int, bool> _bools = new();
    readonly HashSet<int> _triggers = new();
    public static int StringToHash(string name)
    {
        uint crc = ~0u;
        foreach (var b in Encoding.UTF8.GetBytes(name))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        return (int)~crc;
    }
    public void SetFloat(int id, float value) => _floats[id] = value;
    public void SetFloat(int id, float value, float dampTime, float deltaTime) =>
        _floats[id] = dampTime > 0f ? GetFloat(id) + (value - GetFloat(id)) * System.Math.Min(1f, deltaTime / dampTime) : value;
    public float GetFloat(int id) => _floats.TryGetValue(id, out var value) ? value : 0f;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public void SetBool(int id, bool value) => _bools[id] = value;
    public bool GetBool(int id) => _bools.TryGetValue(id, out var value) && value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    /// <summary>
    /// Triggers here stay set for good, while in Unity a firing transition consumes them.
    /// </summary>
    public void SetTrigger(int id) => _triggers.Add(id);
    public void SetTrigger(string name) => SetTrigger(StringToHash(name));
    public bool GetTrigger(int id) => _triggers.Contains(id);
    public bool GetTrigger(string name) => GetTrigger(StringToHash(name));
}
