/*
 * Forwards sound, music and volume requests to an AudioPlayer that must be supplied through
 * SetAudioPlayer first. Every forwarding method dereferences it directly. MusicTime and
 * MusicIsPlaying check it first and report 0 and false when none is set.
 */
using Hellmets.Game;
using Hellmets.Services.Interfaces;
using UnityEngine;
using UnityEngine.Audio;

namespace Hellmets.Services.Implementations
{
    public class AudioManager : IAudioManager
    {
        private AudioPlayer _audioPlayer;

        /// <summary>
        /// Replaces any earlier player; besides this reference the service keeps no state of its
        /// own.
        /// </summary>
        public void SetAudioPlayer(AudioPlayer audioPlayer)
        { _audioPlayer = audioPlayer; }

        public void PlaySFX(AudioResource clip, Vector3 position, float volume = 1.0f)
        { _audioPlayer.PlaySFX(clip, position, volume); }

        public void PlaySFX(AudioClip clip, Vector3 position, float volume = 1.0f)
        { _audioPlayer.PlaySFX(clip, position, volume); }

        public void PlayMusic(AudioClip clip)
        { _audioPlayer.PlayMusic(clip); }

        public void StopMusic()
        { _audioPlayer.StopMusic(); }

        public float MusicTime
        { get { return _audioPlayer ? _audioPlayer.MusicTime : 0f; } }

        public bool MusicIsPlaying
        { get { return _audioPlayer && _audioPlayer.MusicIsPlaying; } }

        public void SetMasterVolume(float linear01)
        { _audioPlayer.SetMasterVolume(linear01); }

        public void SetMusicVolume(float linear01)
        { _audioPlayer.SetMusicVolume(linear01); }

        public void SetSoundsVolume(float linear01)
        { _audioPlayer.SetSoundsVolume(linear01); }
    }
}
