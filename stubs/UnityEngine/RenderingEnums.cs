// Stand-in for the Unity engine: UnityEngine.Rendering enums.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
public enum AmbientMode { Skybox, Trilight }
public enum IndexFormat { UInt16, UInt32 }
