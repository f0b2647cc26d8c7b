using Hellmets.Game;
using UnityEngine;
using UnityEngine.Audio;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Plays sounds and music through the scene's AudioPlayer once it has registered itself.
    /// </summary>
    public interface IAudioManager
    {
        void SetAudioPlayer(AudioPlayer audioPlayer);
        void PlaySFX(AudioResource clip, Vector3 position, float volume = 1.0f);
        void PlaySFX(AudioClip clip, Vector3 position, float volume = 1.0f);
        void PlayMusic(AudioClip clip);
        void StopMusic();
        float MusicTime { get; }
        bool MusicIsPlaying { get; }
        void SetMasterVolume(float linear01);
        void SetMusicVolume(float linear01);
        void SetSoundsVolume(float linear01);
    }
}
