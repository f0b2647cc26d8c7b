using UnityEngine;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Fire and smoke on a damaged tower or vehicle: off above startAtHealth, then growing as
    /// health falls, at full size at zero health.
    /// </summary>
    public class DamageFireEffects : MonoBehaviour
    {
        [SerializeField] private ParticleSystem fire;
        [SerializeField] private ParticleSystem smoke;
        [Tooltip("Anteil der vollen Gesundheit, unter dem es zu brennen beginnt.")]
        [Range(0f, 1f)]
        [SerializeField] private float startAtHealth = 0.7f;
        [SerializeField] private float minScale = 0.3f;
        [SerializeField] private float maxScale = 1.5f;

        /// <summary>
        /// 0 = no fire, 1 = full fire.
        /// </summary>
        private float _intensity;

        /// <summary>
        /// Example: start 0.7, health 105 of 300 (0.35) gives intensity 0.5.
        /// </summary>
        public void UpdateHealth(int health, float maxHealth)
        {
            float fraction = Mathf.Clamp01(health / maxHealth);
            _intensity = fraction >= startAtHealth ? 0f : 1f - fraction / startAtHealth;
            Apply(fire);
            Apply(smoke);
        }

        public void ResetFire()
        {
            _intensity = 0f;
            Apply(fire);
            Apply(smoke);
        }

        private void Apply(ParticleSystem system)
        {
            if (!system)
            {
                return;
            }

            system.gameObject.SetActive(_intensity > 0f);
            system.transform.localScale = Vector3.one * Mathf.Lerp(minScale, maxScale, _intensity);
        }
    }
}
