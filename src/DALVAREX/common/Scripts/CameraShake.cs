using System.Collections;
using UnityEngine;

namespace Hellmets.DALVAREX.common.Scripts
{
    public class CameraShake : MonoBehaviour
    {
        // The rest position, taken once when the camera wakes; every shake ends there.
        private Vector3 originalPos;

        void Awake ()
        {
            originalPos = transform.localPosition;
        }

        public IEnumerator Shake (float duration, float magnitude)
        {
            // Starting below zero runs the shake 0.15 s longer than requested. For example, a
            // duration of 0.1 shakes for about 0.25 s.
            float elapsed = -0.15f;
         
            
            while (elapsed < duration)
            {
                float x = Random.Range (-.7f, .7f) * magnitude;
                float y = Random.Range (-.7f, .7f) * magnitude;

                // x and y become the offset alone; only z is kept from the rest position.
                transform.localPosition = new Vector3(x, y, originalPos.z);

                elapsed += Time.deltaTime;

                yield return null;
            }

            transform.localPosition = originalPos;
        }
    }
}
