using UnityEngine;

namespace Hellmets.WelriRia.packs.WebDemoAssets.scripts
{
    public class ECCameraShake : MonoBehaviour {

        /// <summary>
        /// Static, so it is shared by every instance. Callers set these two fields to start a
        /// shake.
        /// </summary>
        public static float shakeDuration = 0f;
       
        public static float shakeAmount = 0.7f;

        public float decreaseFactor = 1.0f;
        public Transform camTransform;

        private Vector3 originalPos;

        private void Awake() {
            if (camTransform == null) {
            camTransform = GetComponent(typeof(Transform)) as Transform;
            }
        }

        /// <summary>
        /// The rest position is captured on each enable, and shakes are offset from it.
        /// </summary>
        private void OnEnable() {
            originalPos = camTransform.localPosition;
        }

        private void Update() {
            if (shakeDuration > 0) {
                // The offset stays within a sphere of radius shakeAmount around the rest position.
                camTransform.localPosition = originalPos + Random.insideUnitSphere * shakeAmount;

                shakeDuration -= Time.deltaTime * decreaseFactor;
            }
            // The amount decays on its own clock. Reaching zero ends the shake and restores the
            // camera even if duration remains. For example, 0.1 at factor 1 ends after about 0.1
            // s.
            if (shakeAmount > 0) {
                shakeAmount -= Time.deltaTime * decreaseFactor;
            } else {
                shakeAmount = 0.0f;
                shakeDuration = 0f;
                camTransform.localPosition = originalPos;
            }
        }
    }
}
