using UnityEngine;


namespace Hellmets.DALVAREX.common.Scripts
{
    public class Rotator : MonoBehaviour
    {
        public float rotationSpeed;

        private void Start()
        {
        }

        // Update is called once per frame
        private void Update()
        {
            // Degrees per second about Vector3.down, so a positive speed turns opposite to
            // Vector3.up.
            transform.Rotate(Vector3.down, rotationSpeed * Time.deltaTime);
        }
    }
}
