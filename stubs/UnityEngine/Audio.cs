// Stand-in for the Unity engine (AudioResource, AudioClip, AudioSource, AudioListener): plain replacement so the game's scripts run outside the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public abstract class AudioResource : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : AudioResource
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        public static AudioClip Create(string name, float lengthSeconds) => Create(name, (int)Math.Round(lengthSeconds * 44100), 1, 44100, false);
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_active = new();
        static AudioSource() { EngineLoop.AfterLateUpdate += Advance; EngineLoop.Resetting += s_active.Clear; }
        readonly List<float> _oneShotsLeft = new();
        bool _playing;
        float _time;
        public AudioResource resource { get; set; }
        public AudioClip clip { get => resource as AudioClip; set => resource = value; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying => _playing || _oneShotsLeft.Count > 0;
        float Length => clip != null ? clip.length : 0f;
        public float time { get => _time; set => _time = Math.Clamp(value, 0f, Length); }
        void Track() { if (!s_active.Contains(this)) s_active.Add(this); }
        public void Play() { if (_playing) _time = 0f; _playing = true; Track(); }
        public void Stop() { _playing = false; _time = 0f; _oneShotsLeft.Clear(); }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { if (clip != null) { _oneShotsLeft.Add(clip.length); Track(); } }
        static void Advance(float deltaTime)
        {
            foreach (var source in s_active.ToArray())
            {
                if (source) source.Tick(deltaTime);
                if (!source || !source.isPlaying) s_active.Remove(source);
            }
        }
        void Tick(float deltaTime)
        {
            for (int i = _oneShotsLeft.Count - 1; i >= 0; i--) if ((_oneShotsLeft[i] -= deltaTime) <= 0f) _oneShotsLeft.RemoveAt(i);
            if (!_playing) return;
            _time += deltaTime;
            if (_time < Length) return;
            if (loop && Length > 0f) _time %= Length;
            else { _playing = false; _time = 0f; }
        }
    }
}
