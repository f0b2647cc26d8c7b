// Stand-in for the Unity engine (UnityEngine.Rendering enums): plain replacement so the game's scripts run outside the engine.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }
