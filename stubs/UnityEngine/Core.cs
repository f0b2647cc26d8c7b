// Stand-in for the Unity engine: Object, components, GameObject, Transform, Resources, prefab cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;

namespace UnityEngine;

[Flags] public enum HideFlags { None = 0, DontSave = 52 }
public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    static int nextInstanceId;
    readonly int instanceId = ++nextInstanceId;
    internal bool destroyed;
    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => instanceId;
    public override string ToString() => $"{name} ({GetType().FullName})";
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => instanceId;
    public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;
    public static bool operator ==(Object x, Object y) => x is null || y is null ? !x && !y : ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (obj) EngineLoop.ScheduleDestroy(obj, t); }
    internal virtual void DestroyNow() => destroyed = true;
    public static void DontDestroyOnLoad(Object target) { var go = target as GameObject ?? (target as Component)?.gameObject; if (go) go.transform.root.gameObject.scene = null; }
    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, true, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, true, position, rotation);
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        => EngineLoop.gameObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().OrderBy(o => o.GetInstanceID()).ToArray();
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
}

public class Component : Object
{
    internal GameObject owner;
    internal bool awoken, enableCalled, started;
    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;
    public override string name { get => owner?.name; set { if (owner is not null) owner.name = value; } }
    public T GetComponent<T>() => owner.GetComponent<T>();
    public Component GetComponent(Type type) => owner.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    internal override void DestroyNow()
    {
        if (destroyed || this is Transform) return;
        EngineLoop.Sleep(this);
        if (awoken) EngineLoop.Call(this, Messages.For(GetType()).OnDestroy);
        destroyed = true;
        owner?.components.Remove(this);
    }
}

/// <summary>
/// Unlike Unity's Behaviour, this one has no enabled property.
/// </summary>
public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var created = (T)Activator.CreateInstance(typeof(T), true);
        EngineLoop.Call(created, Messages.For(typeof(T)).Awake);
        EngineLoop.Call(created, Messages.For(typeof(T)).OnEnable);
        return created;
    }
}

public static class Resources
{
    static readonly Dictionary<(string, Type), Object> loaded = new();
    internal static void Clear() => loaded.Clear();
    public static T Load<T>(string path) where T : Object
    {
        if (loaded.TryGetValue((path, typeof(T)), out var cached) && cached) return (T)cached;
        string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".inputactions");
        // Only an InputActionAsset loads, from a .inputactions file, and any other type gives
        // null, while Unity loads any asset kept under a Resources folder.
        if (typeof(T) != typeof(InputActionAsset) || !File.Exists(file)) return null;
        Object asset = InputActionAsset.FromJson(File.ReadAllText(file));
        asset.name = Path.GetFileName(path);
        loaded[(path, typeof(T))] = asset;
        return (T)asset;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool activeSelfValue = true;
    internal string scene;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        EngineLoop.Register(this);
        foreach (var type in components) AddComponent(type);
    }
    public Transform transform { get; }
    public bool activeSelf => activeSelfValue;
    public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (value == activeSelfValue) return;
        bool was = activeInHierarchy;
        activeSelfValue = value;
        EngineLoop.ActiveChanged(this, was);
    }
    internal void Attach(Component component) { component.owner = this; components.Add(component); EngineLoop.Track(component); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        foreach (var required in componentType.GetCustomAttributes<RequireComponent>(true)) if (!GetComponent(required.m_Type0)) AddComponent(required.m_Type0);
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        EngineLoop.WakeComponent(component);
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component is not null; }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Hierarchy(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
    internal IEnumerable<GameObject> Hierarchy(bool includeInactive = true)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.children.ToArray()) foreach (var g in child.gameObject.Hierarchy(includeInactive)) yield return g;
    }
    internal override void DestroyNow()
    {
        if (destroyed) return;
        foreach (var c in components.ToArray()) EngineLoop.Sleep(c);
        foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in components.ToArray()) { if (c.awoken) EngineLoop.Call(c, Messages.For(c.GetType()).OnDestroy); c.destroyed = true; }
        destroyed = true;
        transform.parent?.children.Remove(transform);
        EngineLoop.gameObjects.Remove(this);
    }
}

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();
    Transform parentTransform;
    internal Transform() { }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
    public Vector3 position { get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition); set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value); }
    public Quaternion rotation { get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation; set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root => parentTransform is null ? this : parentTransform.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        bool was = gameObject.activeInHierarchy;
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }
        EngineLoop.ActiveChanged(gameObject, was);
    }
    public Vector3 TransformPoint(Vector3 point)
    {
        var local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? local : parentTransform.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(localRotation) * ((parentTransform is null ? point : parentTransform.InverseTransformPoint(point)) - localPosition);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public void Rotate(Vector3 axis, float angle) => localRotation *= Quaternion.AngleAxis(angle, axis);
}

sealed class Messages
{
    public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
    public bool Loops => Start is not null || Update is not null || LateUpdate is not null;
    static readonly Dictionary<Type, Messages> cache = new();
    public static Messages For(Type type)
    {
        if (cache.TryGetValue(type, out var found)) return found;
        MethodInfo find(string name)
        {
            for (var t = type; t is not null && t != typeof(Object); t = t.BaseType)
            {
                var method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is not null) return method;
            }
            return null;
        }
        return cache[type] = new Messages { Awake = find("Awake"), OnEnable = find("OnEnable"), Start = find("Start"), Update = find("Update"), LateUpdate = find("LateUpdate"), OnDisable = find("OnDisable"), OnDestroy = find("OnDestroy") };
    }
}

static class Cloner
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Type[] engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

    internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return (T)copy;
        }
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject root;
        EngineLoop.deferDepth++;
        try
        {
            root = CloneTree(source, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component c and not Transform) CopyFields(c, pair.Value, map);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (position is null && (parent is null || worldPositionStays)) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            if (parent is not null) t.SetParent(parent, worldPositionStays && position is null);
            if (position is not null) { t.position = position.Value; t.rotation = rotation.Value; }
        }
        finally { EngineLoop.deferDepth--; }
        if (EngineLoop.deferDepth == 0) { EngineLoop.BeforeAwake?.Invoke(root.transform.root.gameObject); EngineLoop.Wake(root); }
        return original is GameObject ? (T)(Object)root : (T)map[original];
    }

    static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var clone = new GameObject(source.name) { hideFlags = source.hideFlags, activeSelfValue = source.activeSelf };
        map[source] = clone;
        map[source.transform] = clone.transform;
        clone.transform.localPosition = source.transform.localPosition;
        clone.transform.localRotation = source.transform.localRotation;
        clone.transform.localScale = source.transform.localScale;
        foreach (var component in source.components.Where(c => c is not Transform).ToArray())
        {
            var copy = (Component)Activator.CreateInstance(component.GetType(), true);
            clone.Attach(copy);
            map[component] = copy;
        }
        foreach (Transform child in source.transform) CloneTree(child.gameObject, map).transform.SetParent(clone.transform, false);
        return clone;
    }

    static bool IsStandIn(Type type) => type.Assembly == typeof(Object).Assembly;

    static void CopyFields(object source, object target, Dictionary<Object, Object> map)
    {
        bool all = IsStandIn(source.GetType());
        for (var type = source.GetType(); type is not null && Array.IndexOf(engineBases, type) < 0; type = type.BaseType)
            foreach (var field in type.GetFields(Fields))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType) || !all && (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !field.IsPublic && !field.IsDefined(typeof(SerializeField)))) continue;
                var value = Copy(field.GetValue(source), map, all, out bool copied);
                if (copied) field.SetValue(target, value);
            }
    }

    static object Copy(object value, Dictionary<Object, Object> map, bool all, out bool copied)
    {
        copied = true;
        if (value is null || value is string) return value;
        if (value is Object unityObject) return map is not null && map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
        var type = value.GetType();
        if (type.IsValueType) return value;
        if (value is Array array)
        {
            if (array.Rank > 1 || type.GetElementType().IsValueType) return array.Clone();
            var copy = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, all, out _), i);
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in (IList)value) list.Add(Copy(item, map, all, out _));
            return list;
        }
        if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly && !(value is Delegate))
        {
            var copy = type.GetConstructor(Type.EmptyTypes) is not null ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return copy;
        }
        if (all && type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>))) return Activator.CreateInstance(type, value);
        copied = all;
        return all ? value : null;
    }
}
