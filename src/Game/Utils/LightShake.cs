using UnityEngine;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Light tremble of its object around its rest position while active.
    /// </summary>
    public class LightShake : MonoBehaviour
    {
        [Tooltip("Groesster Ausschlag in Metern.")]
        [SerializeField] private float amplitude = 0.03f;

        private bool _active;
        private Vector3 _restPosition;

        private void Awake()
        {
            _restPosition = transform.localPosition;
        }

        /// <summary>
        /// Turning it off puts the object back at rest.
        /// </summary>
        public void SetActive(bool active)
        {
            _active = active;
            if (!active)
            {
                transform.localPosition = _restPosition;
            }
        }

        private void Update()
        {
            if (_active)
            {
                transform.localPosition = _restPosition + Random.insideUnitSphere * amplitude;
            }
        }
    }
}
