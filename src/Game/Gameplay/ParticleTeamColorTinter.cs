using UnityEngine;

namespace Hellmets.Game.Gameplay
{
    /// <summary>
    /// Retints the colour-over-lifetime gradients of up to four particle systems to a team colour.
    /// </summary>
    public class ParticleTeamColorTinter : MonoBehaviour
    {
        [SerializeField] ParticleSystem glow;
        [SerializeField] ParticleSystem plasma;
        [SerializeField] ParticleSystem electricArcs;
        [SerializeField] ParticleSystem flares;
        ParticleSystem[] _systems;
        GradientColorKey[][] _originalColorKeys;

        void Awake()
        {
            _systems = new[] { glow, plasma, electricArcs, flares };
            _originalColorKeys = new GradientColorKey[_systems.Length][];

            for (int i = 0; i < _systems.Length; ++i)
            {
                if (_systems[i])
                {
                    // Speichere die ursprünglichen Keys für die nachfolgenden Multiplikationen
                    _originalColorKeys[i] = _systems[i].colorOverLifetime.color.gradient.colorKeys;
                }
            }
        }

        public void SetColor(Color color)
        {
            for (int i = 0; i < _systems.Length; ++i)
            {
                var system = _systems[i];
                // Unassigned systems are skipped, in Awake as well as here.
                if (!system || _originalColorKeys[i] == null) continue;

                var colorModule = system.colorOverLifetime;
                
                // Alpha-Key-Struktur des originalen Prefabs für spätere Verwendung holen
                var originalAlphaKeys = colorModule.color.gradient.alphaKeys;
                var originalColorKeys = _originalColorKeys[i];

                // Füllen der ColorKeys im neuen Verlauf mit der gewünschten Zielfarbfarbe
                // unter Berücksichtigung / Beibehaltung der originalen Helligkeit (Luminanz)
                var newColorKeys = new GradientColorKey[originalColorKeys.Length];
                for (int k = 0; k < newColorKeys.Length; ++k)
                {
                    var origKey = originalColorKeys[k];
                    
                    // Berechnung der Luminanz/Helligkeit der originalen Key-Farbe
                    float lum = origKey.color.r * 0.299f + origKey.color.g * 0.587f + origKey.color.b * 0.114f;
                    
                    // Tönung mit der neuen Farbe multipliziert, damit graue Noise-Texturen ihr Schwarz-Weiß-Muster behalten (dadurch heller/glühender als die reine Farbe)
                    newColorKeys[k] = new GradientColorKey(color * lum, origKey.time);
                }

                // Gradient neu aufzubauen und an das Partikelsystem übergeben
                var newGradient = new Gradient();
                newGradient.SetKeys(newColorKeys, originalAlphaKeys);
                colorModule.color = new ParticleSystem.MinMaxGradient(newGradient);
            }
        }
    }
}
