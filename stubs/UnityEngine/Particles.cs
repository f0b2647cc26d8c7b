// Stand-in for the Unity engine: ParticleSystem modules, Gradient.
using System;

namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmitting }

public class ParticleSystem : Component
{
    bool _playing = true, _colorOverLifetimeEnabled;
    float _duration = 5f;
    MinMaxCurve _startLifetime = 5f;
    MinMaxGradient _colorOverLifetime = new Gradient();
    public bool isPlaying => _playing;
    public MainModule main => new MainModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var system in Systems(withChildren)) system._playing = false; }
    ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public struct MainModule
    {
        readonly ParticleSystem _system;
        internal MainModule(ParticleSystem system) => _system = system;
        public float duration { get => _system._duration; set => _system._duration = value; }
        public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem _system;
        internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;
        public bool enabled { get => _system._colorOverLifetimeEnabled; set => _system._colorOverLifetimeEnabled = value; }
        public MinMaxGradient color { get => _system._colorOverLifetime; set => _system._colorOverLifetime = value; }
    }

    /// <summary>
    /// Only a constant is kept, whereas Unity's MinMaxCurve also has a minimum, curves and a mode.
    /// </summary>
    public struct MinMaxCurve
    {
        public float constantMax { get; set; }
        public MinMaxCurve(float constant) => constantMax = constant;
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Gradient gradient { get; set; }
        public MinMaxGradient(Gradient gradient) => this.gradient = gradient;
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient
{
    GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => SetKeys(value, _alphaKeys); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => SetKeys(_colorKeys, value); }
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        _colorKeys = (GradientColorKey[])colorKeys.Clone();
        _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
        Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
    }
}
