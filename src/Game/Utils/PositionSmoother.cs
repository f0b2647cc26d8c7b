using UnityEngine;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Sits on the visual child of a pooled view. While smoothing, the child trails its parent's
    /// (authoritative, tick-stepped) position with exponential smoothing, so movement between
    /// ticks looks continuous.
    /// </summary>
    public class PositionSmoother : MonoBehaviour
    {
        [Tooltip("Wie schnell das Modell der eigentlichen Position folgt. Hoeher = enger, niedriger = weicher.")]
        [SerializeField] private float sharpness = 20f;

        private bool _isSmoothingPosition;
        private Vector3 _smoothedPosition;

        public bool IsSmoothingPosition => _isSmoothingPosition;

        /// <summary>
        /// On: starts from the parent's current position (no glide from a stale spot). Off: snaps
        /// the child back onto its parent.
        /// </summary>
        public void SetSmoothPosition(bool smooth)
        {
            _isSmoothingPosition = smooth;
            if (smooth)
            {
                _smoothedPosition = transform.parent ? transform.parent.position : transform.position;
                return;
            }

            transform.localPosition = Vector3.zero;
        }

        private void Update()
        {
            SmoothPosition();
        }

        private void SmoothPosition()
        {
            if (!_isSmoothingPosition || !transform.parent)
            {
                return;
            }

            // Works from its own stored position, so offsets that others add on top in LateUpdate
            // (the item's bob) never accumulate.
            float t = 1f - Mathf.Exp(-sharpness * Time.deltaTime);
            _smoothedPosition = Vector3.Lerp(_smoothedPosition, transform.parent.position, t);
            transform.position = _smoothedPosition;
        }
    }
}
