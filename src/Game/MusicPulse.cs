using UnityEngine;
using Hellmets.Services.Interfaces;

namespace Hellmets.Game
{
	// ------------------------------------------------------------------
	// Music pulse
	//
	// Scales the object, brightens a renderer's emission and a light in
	// time with the music, at a fixed tempo.
	//
	// Music time is not monotonic (restart, jumps), so the pulse is computed
	// from the current music time every frame instead of accumulating beats
	// -- a jump can never push the pulse out of phase.
	// ------------------------------------------------------------------
	public class MusicPulse : MonoBehaviour
	{
		[Tooltip("Verschiebung in Sekunden, falls der erste Schlag des Stuecks nicht auf Musikzeit 0 liegt.")]
		[SerializeField] private float beatOffset = 0f;

		[Header("Bounce (Skalierung)")]
		[Tooltip("Zusaetzliche Skalierung im Puls-Hoehepunkt, relativ zur Ausgangsgroesse. " +
		         "0 schaltet den Bounce ab -- fuer Deko nahe der Spielflaeche, wo die " +
		         "Silhouette stabil bleiben soll.")]
		[SerializeField] private float scaleAmount = 0f;

		[Header("Glow (Emission)")]
		[Tooltip("Renderer, dessen Emissionsfarbe im Takt heller wird. Leer = kein Glow.")]
		[SerializeField] private Renderer glowRenderer       = null;
		[Tooltip("Materialindex am Renderer, falls mehrere Materialien sitzen.")]
		[SerializeField] private int glowMaterialIndex       = 0;

		[Header("Licht")]
		[Tooltip("Licht, dessen Intensitaet im Takt steigt. Leer = kein Lichtpuls.")]
		[SerializeField] private Light pulseLight            = null;

		private IAudioManager _audioManager;
		private MaterialPropertyBlock _propertyBlock;
		private Color _baseEmission;
		private float _baseLightIntensity;
		private Vector3 _baseScale;

		private void Awake()
		{
			// Captured once; scale changes made by other code after Awake are overwritten while
			// scaleAmount is above 0.
			_baseScale = transform.localScale;

			if (pulseLight)
				_baseLightIntensity = pulseLight.intensity;

			if (glowRenderer)
			{
				var count = glowRenderer.sharedMaterials.Length;
				if (glowMaterialIndex < 0 || glowMaterialIndex >= count)
				{
					Debug.LogWarning($"[MusicPulse] '{name}': glowMaterialIndex {glowMaterialIndex} liegt " +
					                 $"ausserhalb der {count} Materialien von '{glowRenderer.name}' -- " +
					                 "der Glow bleibt aus. Index im Inspector korrigieren.", this);
					// Cleared so Update never reaches an out-of-range material slot.
					glowRenderer = null;
				}
				else
				{
					_propertyBlock = new MaterialPropertyBlock();
					// Read from the shared material once; later edits to that material's emission
					// are not picked up.
					_baseEmission  = glowRenderer.sharedMaterials[glowMaterialIndex].GetColor(EmissionColorId);
				}
			}

		}

		/// <summary>
		/// Connects the pulse to the AudioManager, whose music time drives it.
		/// </summary>
		public void Init(IAudioManager audioManager)
		{
			_audioManager = audioManager;
		}

		private void Update()
		{
			// No audio service (design time / backdrop scene): hold the base look.
			var pulse = _audioManager != null ? ComputePulse(_audioManager.MusicTime) : 0f;

			if (scaleAmount > 0f)
			{
				transform.localScale = _baseScale * (1f + scaleAmount * pulse);
			}

            if (glowRenderer)
            {
                // At pulse 1 the emission is multiplied by glowIntensity; between beats it eases
                // back to the base colour.
                var emission = _baseEmission * Mathf.Lerp(1f, glowIntensity, pulse);

                // Property block per frame, so the shared material stays
                // untouched.
                glowRenderer.GetPropertyBlock(_propertyBlock, glowMaterialIndex);
                _propertyBlock.SetColor(EmissionColorId, emission);
                glowRenderer.SetPropertyBlock(_propertyBlock, glowMaterialIndex);
            }

			if (pulseLight)
			{
				// Example: base intensity 2 with lightIntensity 1.5 peaks at 3 on each beat.
				pulseLight.intensity = _baseLightIntensity * Mathf.Lerp(1f, lightIntensity, pulse);
			}
		}

        /// <summary>
        /// 1 on each beat, decaying exponentially until the next one.
        /// </summary>
        private float ComputePulse(float musicTime)
        {
            // Example: 120 bpm gives beats 0.5 s apart; the floor of 1 keeps a zero or negative
            // tempo from dividing by zero.
            var beatLength = 60f / Mathf.Max(bpm, 1f);
            var phase = (musicTime - beatOffset) % beatLength;
            // C# % keeps the sign of the dividend, so times before beatOffset come out negative;
            // adding one beat brings them back into range.
            if (phase < 0f)
                phase += beatLength;

            // With sharpness 6 the pulse falls to about 0.05 half a second after the beat.
            return Mathf.Exp(-phase * decaySharpness);
        }

		[Header("Takt")]
		[Tooltip("Schlaege pro Minute des aktuell laufenden Stuecks.")]
		[SerializeField] private float bpm               = 120f;
		[Tooltip("Wie schnell der Puls nach dem Schlag wieder abklingt. " +
		         "Hoeher = kuerzer/knackiger, niedriger = weicher/laenger.")]
		[SerializeField] private float decaySharpness    = 6f;
		[Tooltip("Vervielfacher der Emissionsfarbe im Puls-Hoehepunkt. 1 = keine Aenderung.")]
		[SerializeField] private float glowIntensity     = 2f;
		[Tooltip("Vervielfacher der Lichtintensitaet im Puls-Hoehepunkt.")]
		[SerializeField] private float lightIntensity    = 1.5f;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

	}
}
