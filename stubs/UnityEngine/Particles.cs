// Stand-in for the Unity engine (ParticleSystem modules and Gradient): plain replacement so the game's scripts run outside the engine.
using System;

namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public class ParticleSystem : Component
{
    bool _playing = true, _colorOverLifetimeEnabled;
    float _duration = 5f;
    MinMaxCurve _startLifetime = 5f;
    MinMaxGradient _startColor = Color.white, _colorOverLifetime = new Gradient();
    public bool isPlaying => _playing;
    public MainModule main => new MainModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public void Play(bool withChildren = true) { foreach (var system in Systems(withChildren)) system._playing = true; }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var system in Systems(withChildren)) system._playing = false; }
    ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public struct MainModule
    {
        readonly ParticleSystem _system;
        internal MainModule(ParticleSystem system) => _system = system;
        public float duration { get => _system._duration; set => _system._duration = value; }
        public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
        public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem _system;
        internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;
        public bool enabled { get => _system._colorOverLifetimeEnabled; set => _system._colorOverLifetimeEnabled = value; }
        public MinMaxGradient color { get => _system._colorOverLifetime; set => _system._colorOverLifetime = value; }
    }

    public struct MinMaxCurve
    {
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public float constant { get => constantMax; set => constantMax = value; }
        public MinMaxCurve(float constant) { constantMin = 0f; constantMax = constant; }
        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Color color { get; set; }
        public Gradient gradient { get; set; }
        public MinMaxGradient(Color color) { this.color = color; gradient = null; }
        public MinMaxGradient(Gradient gradient) { color = default; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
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
    static void Segment(float[] times, float time, out int from, out int to, out float t)
    {
        from = 0;
        while (from < times.Length - 2 && times[from + 1] <= time) from++;
        to = Math.Min(from + 1, times.Length - 1);
        t = times[to] > times[from] ? Math.Clamp((time - times[from]) / (times[to] - times[from]), 0f, 1f) : time > times[from] ? 1f : 0f;
    }
    public Color Evaluate(float time)
    {
        Segment(Array.ConvertAll(_colorKeys, k => k.time), time, out var c0, out var c1, out var tc);
        Segment(Array.ConvertAll(_alphaKeys, k => k.time), time, out var a0, out var a1, out var ta);
        var color = Color.Lerp(_colorKeys[c0].color, _colorKeys[c1].color, tc);
        return new Color(color.r, color.g, color.b, _alphaKeys[a0].alpha + (_alphaKeys[a1].alpha - _alphaKeys[a0].alpha) * ta);
    }
}
