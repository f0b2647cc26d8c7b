// Stand-in for the Unity engine: meshes, renderers, materials, textures, lights, cameras, render settings.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    Vector3[] _vertices = Array.Empty<Vector3>();
    int[] _triangles = Array.Empty<int>();
    Vector2[] _uv = Array.Empty<Vector2>();
    static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
    public IndexFormat indexFormat { get; set; }
    // 16-bit indices address at most 65535 vertices; a larger array is refused, as the engine does.
    public Vector3[] vertices
    {
        get => Copy(_vertices);
        set { if (indexFormat == IndexFormat.UInt16 && value?.Length > 65535) Debug.LogError($"Mesh {name}: {value.Length} vertices need 32-bit indices."); else _vertices = Copy(value); }
    }
    /// <summary>
    /// Indices are not checked against the vertex count, unlike Unity, which refuses triangles that
    /// reference vertices out of range.
    /// </summary>
    public int[] triangles { get => Copy(_triangles); set => _triangles = Copy(value); }
    public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
    /// <summary>
    /// These three do nothing here. In Unity they compute normals, tangents and bounds from the
    /// vertex data.
    /// </summary>
    public void RecalculateNormals() { }
    public void RecalculateTangents() { }
    public void RecalculateBounds() { }
    internal Mesh Copy() => new Mesh { name = name + " Instance", indexFormat = indexFormat, _vertices = _vertices, _triangles = _triangles, _uv = _uv };
}

public class MeshFilter : Component
{
    Mesh _mesh;
    bool _ownsMesh;
    public Mesh sharedMesh { get => _mesh; set { _mesh = value; _ownsMesh = false; } }
    public Mesh mesh
    {
        get { if (!_ownsMesh || _mesh == null) { _mesh = _mesh == null ? new Mesh() : _mesh.Copy(); _ownsMesh = true; } return _mesh; }
        set { _mesh = value; _ownsMesh = true; }
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] _materials = Array.Empty<Material>();
    bool _instanced;
    readonly Dictionary<int, MaterialPropertyBlock> _blocks = new();
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); _instanced = false; } }
    public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => sharedMaterials = new[] { value }; }
    public Material material
    {
        get
        {
            if (!_instanced && sharedMaterial != null) { _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" }; _instanced = true; }
            return sharedMaterial;
        }
        set { sharedMaterial = value; _instanced = true; }
    }
    public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { properties.Clear(); if (_blocks.TryGetValue(materialIndex, out var stored)) properties.CopyFrom(stored); }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        if (properties == null) _blocks.Remove(materialIndex);
        else (_blocks[materialIndex] = new MaterialPropertyBlock()).CopyFrom(properties);
    }
}

public class MeshRenderer : Renderer { }

public sealed class Shader : Object
{
    static readonly Dictionary<string, int> s_ids = new();
    public static int PropertyToID(string name) => s_ids.TryGetValue(name, out var id) ? id : s_ids[name] = s_ids.Count + 1;
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<int, object> values = new();
    public void Clear() => values.Clear();
    internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.values) values[pair.Key] = pair.Value; }
    public void SetColor(int nameID, Color value) => values[nameID] = value;
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
    public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
    public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;
}

public class Material : Object
{
    readonly MaterialPropertyBlock _properties = new();
    readonly HashSet<int> _declared = new();
    static readonly int ColorId = Shader.PropertyToID("_Color");
    public Material(Material source) { name = source.name; _properties.CopyFrom(source._properties); _declared.UnionWith(source._declared); }
    public Material(string name, params string[] propertyNames) { this.name = name; foreach (var property in propertyNames) _declared.Add(Shader.PropertyToID(property)); }
    public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
    public bool HasProperty(int nameID) => _declared.Contains(nameID) || _properties.values.ContainsKey(nameID);
    public void SetColor(int nameID, Color value) => _properties.SetColor(nameID, value);
    public void SetFloat(int nameID, float value) => _properties.SetFloat(nameID, value);
    public Color GetColor(int nameID) => _properties.GetColor(nameID);
    public float GetFloat(int nameID) => _properties.GetFloat(nameID);
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Bilinear }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public sealed class Texture2D : Texture
{
    Color32[] _pixels;
    public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
    public void SetPixels32(Color32[] colors) => _pixels = colors.Length == _pixels.Length ? (Color32[])colors.Clone() : throw new ArgumentException("Array size must be width*height");
    public Color GetPixel(int x, int y) { var p = _pixels[Wrap(y, height) * width + Wrap(x, width)]; return new Color(p.r / 255f, p.g / 255f, p.b / 255f, p.a / 255f); }
    int Wrap(int value, int size) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(value, 0, size - 1) : (value % size + size) % size;
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public class Light : Behaviour
{
    public float intensity { get; set; } = 1f;
}

public class Camera : Behaviour
{
    /// <summary>
    /// Any camera qualifies here, whereas Unity returns the first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => FindFirstObjectByType<Camera>();
}

public static class RenderSettings
{
    public static AmbientMode ambientMode { get; set; }
    public static Color ambientSkyColor { get; set; }
    public static Color ambientEquatorColor { get; set; }
    public static Color ambientGroundColor { get; set; }
}
