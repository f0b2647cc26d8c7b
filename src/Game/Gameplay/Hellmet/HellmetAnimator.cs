/*
 * Drives an Animator's locomotion blend parameters from a world velocity stored by SetVelocity.
 * Each LateUpdate flattens that velocity, converts it to this transform's local frame, normalizes
 * it and damps it into SpeedX, SpeedZ and Speed. While rootObject has a parent, the update is
 * skipped and the parameters hold their last values.
 */
using UnityEngine;

namespace Hellmets.Game.Gameplay.Hellmet
{
    public class HellmetAnimator : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private GameObject rootObject;
        /// <summary>
        /// Passed as the dampTime of Animator.SetFloat, so parameters ease toward their targets
        /// instead of snapping.
        /// </summary>
        [SerializeField] private float parameterDamping =  0.1f;
        
        private Vector3 _worldVelocity;
        
        private static readonly int s_speedZ = Animator.StringToHash("SpeedZ");
        private static readonly int s_speedX = Animator.StringToHash("SpeedX");
        private static readonly int s_speed = Animator.StringToHash("Speed");
        private static readonly int s_punch = Animator.StringToHash("Punch");

        /// <summary>
        /// Editor-time only: falls back to an Animator on the same GameObject when none is
        /// assigned.
        /// </summary>
        private void OnValidate()
        {
            if (!animator)
            {
                animator = GetComponent<Animator>();
            }
        }

        public void SetVelocity(Vector3 worldVelocity)
        {
            _worldVelocity = worldVelocity;
        }

        public void StopAnimation()
        {
            // Clearing the stored velocity stops the next LateUpdate from driving the parameters
            // back up, and the undamped SetFloat calls halt the pose at once.
            _worldVelocity = Vector3.zero;
            animator.SetFloat(s_speedZ, 0f);
            animator.SetFloat(s_speedX, 0f);
            animator.SetFloat(s_speed, 0f);
        }
        
        private void LateUpdate()
        {
            if (rootObject && rootObject.transform.parent)
            {
                return;
            }
            
            Vector3 planarVelocity = new Vector3(_worldVelocity.x, 0f, _worldVelocity.z);
            Vector3 localVelocity = transform.InverseTransformDirection(planarVelocity); 
            // Example: a local velocity of (4.25, 0, -17) gives normX 0.5, normZ -2 clamped to -1,
            // and normSpeed about 2.06 clamped to 1.
            float normZ = Mathf.Clamp(localVelocity.z / 8.5f, -1f, 1f);
            float normX = Mathf.Clamp(localVelocity.x / 8.5f, -1f, 1f);
            float normSpeed = Mathf.Clamp01(localVelocity.magnitude / 8.5f);

            animator.SetFloat(s_speedX, normX, parameterDamping, Time.deltaTime); 
            animator.SetFloat(s_speedZ, normZ, parameterDamping, Time.deltaTime); 
            animator.SetFloat(s_speed, normSpeed, parameterDamping, Time.deltaTime);
            
            Debug.DrawRay(transform.position, transform.forward * 2f, Color.blue);
            // A zero velocity normalizes to zero, so this ray then has no length.
            Debug.DrawRay(transform.position, planarVelocity.normalized * 2f, Color.red);
        }

        public void DoMeleeHit()
        {
            animator.SetTrigger(s_punch);
        }
    }
}
