using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;

namespace Hellmets.Game
{
    /// <summary>
    /// Scene side of the audio service: plays effects at a position and the looping music, and
    /// mixes master, music and effect volumes (linear 0..1, effective = master * channel). Hands
    /// itself to the injected audio manager when it wakes.
    /// </summary>
    public class AudioPlayer : MonoBehaviour
    {
        [Inject] private IAudioManager _audioManager;

        [Tooltip("Quelle fuer die Musik. Leer = wird beim Start angelegt.")]
        [SerializeField] private AudioSource musicSource;
        [Tooltip("Wie lange ein Effekt ohne bekannte Laenge (AudioResource) hoechstens lebt, in Sekunden.")]
        [SerializeField] private float resourceLifetime = 5f;

        [Range(0f, 1f)] [SerializeField] private float masterVolume = 1f;
        [Range(0f, 1f)] [SerializeField] private float musicVolume = 1f;
        [Range(0f, 1f)] [SerializeField] private float soundsVolume = 1f;

        public float MusicTime => musicSource.time;

        public bool MusicIsPlaying => musicSource.isPlaying;

        private void Awake()
        {
            // A source is created on this object when none was assigned.
            if (!musicSource)
            {
                musicSource = gameObject.AddComponent<AudioSource>();
            }

            musicSource.loop = true;
            ApplyMusicVolume();
            // Registration happens in Awake, so _audioManager must already be injected before this
            // object wakes.
            _audioManager.SetAudioPlayer(this);
        }

        public void PlaySFX(AudioResource resource, Vector3 position, float volume)
        {
            if (!resource)
            {
                return;
            }

            AudioSource source = CreateEffectSource(position, volume);
            source.resource = resource;
            source.Play();
            // A clip has a known length. Any other resource keeps its object for resourceLifetime
            // seconds, 5 by default.
            Destroy(source.gameObject, resource is AudioClip clip ? clip.length : resourceLifetime);
        }

        public void PlaySFX(AudioClip clip, Vector3 position, float volume)
        {
            if (!clip)
            {
                return;
            }

            AudioSource source = CreateEffectSource(position, volume);
            source.clip = clip;
            source.Play();
            Destroy(source.gameObject, clip.length);
        }

        public void PlayMusic(AudioClip clip)
        {
            musicSource.clip = clip;
            musicSource.Play();
        }

        public void StopMusic()
        {
            musicSource.Stop();
        }

        public void SetMasterVolume(float linear01)
        {
            masterVolume = Mathf.Clamp01(linear01);
            ApplyMusicVolume();
        }

        public void SetMusicVolume(float linear01)
        {
            musicVolume = Mathf.Clamp01(linear01);
            ApplyMusicVolume();
        }

        /// <summary>
        /// Applies to effects started afterwards.
        /// </summary>
        public void SetSoundsVolume(float linear01)
        {
            // Music does not use this channel, so nothing needs reapplying here.
            soundsVolume = Mathf.Clamp01(linear01);
        }

        private void ApplyMusicVolume()
        {
            // Master 0.5 and music 0.8 give 0.4.
            musicSource.volume = masterVolume * musicVolume;
        }

        /// <summary>
        /// One short-lived source per effect, placed where the effect happens.
        /// </summary>
        private AudioSource CreateEffectSource(Vector3 position, float volume)
        {
            var effect = new GameObject("SFX");
            effect.transform.position = position;
            AudioSource source = effect.AddComponent<AudioSource>();
            // The volume is fixed when the effect starts. For example, master 1, sounds 0.5 and
            // volume 0.6 give 0.3.
            source.volume = masterVolume * soundsVolume * volume;
            return source;
        }
    }
}
