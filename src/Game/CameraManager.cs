using UnityEngine;

namespace Hellmets.Game
{
    /// <summary>
    /// Follows the observed hellmet's view from above and behind (higher and further while it sits
    /// in a vehicle), or the local base house while no hellmet is active.
    /// </summary>
    public class CameraManager : MonoBehaviour
    {
        public static CameraManager Instance { get; private set; }

        [Tooltip("Bewegte Kamera. Leer = dieses Objekt.")]
        [SerializeField] private Transform cameraTransform;
        [SerializeField] private WorldRenderer worldRenderer;
        [Tooltip("Abstand der Kamera zum Ziel.")]
        [SerializeField] private Vector3 offset = new Vector3(0f, 14f, -9f);
        [Tooltip("Abstand, solange das Hellmet in einem Fahrzeug sitzt.")]
        [SerializeField] private Vector3 vehicleOffset = new Vector3(0f, 20f, -13f);
        [Tooltip("Wie schnell die Kamera nachzieht. Hoeher = enger.")]
        [SerializeField] private float followSharpness = 8f;

        private byte? _hellmetId;
        private bool _inVehicle;

        private void Awake()
        {
            // The last instance to wake becomes Instance.
            Instance = this;
            if (!cameraTransform)
            {
                cameraTransform = transform;
            }
        }

        private void OnDestroy()
        {
            // Only the current instance clears the reference, so an older one being destroyed
            // cannot unset a newer one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Null follows the local base house.
        /// </summary>
        public void SetObservingHellmet(byte? hellmetId, bool inVehicle)
        {
            _hellmetId = hellmetId;
            _inVehicle = inVehicle;
        }

        private void LateUpdate()
        {
            Transform target = null;
            if (_hellmetId.HasValue)
            {
                // If there is no view for that id, target stays null and the camera holds still.
                worldRenderer.TryGetHellmetView(_hellmetId.Value, out target);
            }
            else if (MatchData.Instance)
            {
                target = worldRenderer.BaseHouse(MatchData.Instance.LocalBaseId);
            }

            if (!target)
            {
                return;
            }

            Vector3 desired = target.position + (_inVehicle ? vehicleOffset : offset);
            // Exponential smoothing independent of frame rate. Sharpness 8 at 1/60 s gives t = 1 -
            // e^-0.133, about 0.125 of the remaining distance per frame.
            float t = 1f - Mathf.Exp(-followSharpness * Time.deltaTime);
            cameraTransform.position = Vector3.Lerp(cameraTransform.position, desired, t);
            // The camera looks from the desired point, not its current one, so its angle is set by
            // the offset alone and does not swing while it catches up.
            cameraTransform.rotation = Quaternion.LookRotation(target.position - desired);
        }
    }
}
