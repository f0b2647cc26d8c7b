/*
 * Animates a tank's hull and both track animators from speed and steering, and holds the firing
 * pose between shots. DoFire arms a countdown. Update decrements that countdown each frame and
 * clears the Fire bool once it runs out. Repeated DoFire calls within fireHoldDuration therefore
 * keep the pose on without gaps. SetTopRotation turns the turret around its local Z axis.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

namespace Hellmets.Game.Gameplay
{
    public class TankScript : MonoBehaviour
    {
        [SerializeField] private GameObject top;
        [FormerlySerializedAs("buddyAttachPoint")] [SerializeField] private GameObject hellmetAttachPoint;
        public GameObject Top => top;

        public GameObject HellmetAttachPoint => hellmetAttachPoint;

        [SerializeField] private Animator animator;
        [SerializeField] private Animator leftChainAnimator;
        [SerializeField] private Animator rightChainAnimator;

        private static readonly int s_speedLeft = Animator.StringToHash("SpeedLeft");
        private static readonly int s_speedRight = Animator.StringToHash("SpeedRight");
        private static readonly int s_speed = Animator.StringToHash("Speed");
        private static readonly int s_multiplier = Animator.StringToHash("Multiplier");
        private static readonly int s_fire = Animator.StringToHash("Fire");

        [Tooltip("Wie lange die Feuerhaltung nach dem letzten Schuss noch anhaelt, bevor sie zurueck auf Idle geht. Der Fire-Zustand im Animator loopt (minigun_fire), er braucht also ein explizites SetIsFiring(false) -- ohne diese Gnadenfrist wuerde die Animation bei TankCooldownTicks (6 Ticks, ~90ms) zwischen jedem Schuss kurz abbrechen und neu anspringen statt durchgehend zu wirken.")]
        [SerializeField] private float fireHoldDuration = 0.3f;
        /// <summary>
        /// A value above zero means the firing pose is being held. At zero or below, Update does
        /// nothing.
        /// </summary>
        private float _fireTimer;

        private void Update()
        {
            // Because of this early return, SetIsFiring(false) is sent only once, on the frame the
            // timer crosses zero.
            if (_fireTimer <= 0f)
            {
                return;
            }

            _fireTimer -= Time.deltaTime;
            if (_fireTimer <= 0f)
            {
                SetIsFiring(false);
            }
        }

        public void DoFire()
        {
            // Each shot restarts the full hold rather than adding to what is left.
            _fireTimer = fireHoldDuration;
            SetIsFiring(true);
        }

        public void SetTopRotation(float rotation)
        {
            top.transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
        }

        public void SetMoveSpeed(float speed, float steering)
        {
            // Turning in place is chosen when the tank is nearly stationary but steering. Example:
            // speed 0.2 and steering -0.6 give SpeedLeft -1, SpeedRight 1, a left chain multiplier
            // of 1 and a right one of -1. Positive steering mirrors these values. With speed 0 and
            // steering 0.05, the code falls through to the straight branch with speed 0.
            if (MathF.Abs(speed) < 0.5f && MathF.Abs(steering) > 0.1f)
            {
                //turn in place
                animator.SetFloat(s_speed, 1f);
                animator.SetFloat(steering < 0f ? s_speedLeft : s_speedRight, -1f);
                animator.SetFloat(steering < 0f ? s_speedRight : s_speedLeft, 1f);

                leftChainAnimator.SetFloat(s_speed, 1f);
                leftChainAnimator.SetFloat(s_multiplier, steering < 0f ? 1 : -1);

                rightChainAnimator.SetFloat(s_speed, 1f);
                rightChainAnimator.SetFloat(s_multiplier, steering < 0f ? -1 : 1);
                return;
            }
            
            // In this branch steering is ignored and both sides get the same signed speed, while
            // Speed gets its magnitude. Example: speed -2 gives Speed 2 and Multiplier -2, which
            // runs the chains backwards.
            animator.SetFloat(s_speed , MathF.Abs(speed));
            animator.SetFloat(s_speedLeft, speed);
            animator.SetFloat(s_speedRight, speed);
            
            leftChainAnimator.SetFloat(s_speed, MathF.Abs(speed));
            leftChainAnimator.SetFloat(s_multiplier, speed);
            
            rightChainAnimator.SetFloat(s_speed, MathF.Abs(speed));
            rightChainAnimator.SetFloat(s_multiplier, speed);
        }

        public void SetIsFiring(bool value)
        {
            animator.SetBool(s_fire, value);
        }
    }
}
