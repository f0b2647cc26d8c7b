// Stand-in for the Unity engine: AudioClip, AudioSource.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
namespace UnityEngine;

public sealed class AudioClip : AudioResource
{
    public float length { get; private set; }
    /// <summary>
    /// This takes a length in seconds, while Unity's AudioClip.Create takes samples, channels and
    /// frequency.
    /// </summary>
    public static AudioClip Create(string name, float lengthSeconds) => new AudioClip { name = name, length = lengthSeconds };
}

public class AudioSource : Behaviour
{
    static readonly List<AudioSource> s_active = new();
    static AudioSource() { EngineLoop.AfterLateUpdate += Advance; EngineLoop.Resetting += s_active.Clear; }
    float _time;
    public AudioResource resource { get; set; }
    public AudioClip clip { get => resource as AudioClip; set => resource = value; }
    public float volume { get; set; } = 1f;
    public bool loop { get; set; }
    public bool isPlaying { get; private set; }
    float Length => clip != null ? clip.length : 0f;
    public float time { get => _time; set => _time = Math.Clamp(value, 0f, Length); }
    public void Play() { if (isPlaying) _time = 0f; isPlaying = true; if (!s_active.Contains(this)) s_active.Add(this); }
    public void Stop() { isPlaying = false; _time = 0f; }
    static void Advance(float deltaTime) { foreach (var source in s_active.ToArray()) if (source && source.isPlaying) source.Tick(deltaTime); else s_active.Remove(source); }
    void Tick(float deltaTime)
    {
        _time += deltaTime;
        if (_time < Length) return;
        if (loop && Length > 0f) _time %= Length; else Stop();
    }
}
