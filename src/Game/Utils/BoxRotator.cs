using UnityEngine;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Spins its object about a fixed local axis at a speed picked by Rotate.
    /// </summary>
    public class BoxRotator : MonoBehaviour
    {
        [Tooltip("Drehachse im lokalen Raum.")]
        [SerializeField] private Vector3 axis = Vector3.right;

        private float _speed;

        /// <summary>
        /// Picks a random speed between minSpeed and maxSpeed, in degrees per second.
        /// </summary>
        public void Rotate(float minSpeed, float maxSpeed)
        {
            _speed = Random.Range(minSpeed, maxSpeed);
        }

        private void Update()
        {
            transform.Rotate(axis, _speed * Time.deltaTime);
        }
    }
}
