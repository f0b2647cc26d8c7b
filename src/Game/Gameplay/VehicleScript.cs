/*
 * Pooled view of a vehicle. Each SetState moves and orients it, enables position smoothing on the
 * first state, and passes turret angle, throttle and steering to the TankScript. It also flashes
 * on a health drop, forwards health to the fire effects and toggles the hull shake. Update fades
 * the flash the same way the tower view does. Reset undoes all of this and deactivates the object.
 */
using System;
using Hellmets.Core.ECS.Entities;
using Hellmets.Game.Utils;
using UnityEngine;

namespace Hellmets.Game.Gameplay
{
    public class VehicleScript : MonoBehaviour, IPoolObject<VehicleState>
    {
        [SerializeField] private TankScript visualObject;
        public TankScript VisualObject => visualObject;
        
        [SerializeField] private PositionSmoother visualSmoother;
        [SerializeField] private DamageFireEffects fireEffects;
        [Tooltip("Leichtes Zittern des Rumpfes (tt_00_low) unterhalb von hullShakeThreshold.")]
        [SerializeField] private LightShake hullShake;
        [SerializeField] private float flashDuration = 0.15f;
        [SerializeField] private float hullShakeThreshold = 0.45f;
        
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color FlashColor = new Color(4f, 4f, 4f, 1f); // over-bright, needs Bloom to read as a flash
        private Renderer[] _renderers;
        private MaterialPropertyBlock _flashPropertyBlock;
        private float _flashTimer;
        /// <summary>
        /// -1 means no health has been seen yet, so the first SetState after Reset records health
        /// without flashing.
        /// </summary>
        private int _previousHealth = -1;

        private void Awake()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            _flashPropertyBlock = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (_flashTimer <= 0f)
            {
                return;
            }

            _flashTimer -= Time.deltaTime;
            // t runs from 1 down to 0 over flashDuration, fading the color from FlashColor toward
            // white.
            float t = Mathf.Clamp01(_flashTimer / flashDuration);
            if (t <= 0f)
            {
                ForEachRenderer(r => r.SetPropertyBlock(null));
                return;
            }

            _flashPropertyBlock.SetColor(BaseColorId, Color.Lerp(Color.white, FlashColor, t));
            ForEachRenderer(r => r.SetPropertyBlock(_flashPropertyBlock));
        }

        private void ForEachRenderer(Action<Renderer> action)
        {
            foreach (Renderer r in _renderers)
            {
                if (r)
                {
                    action(r);
                }
            }
        }

        private void TriggerHitFlash()
        {
            _flashTimer = flashDuration;
        }

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            
            // Turned off here. SetState turns it back on only after the first new state has
            // already set the position.
            visualSmoother.SetSmoothPosition(false);
            _flashTimer = 0f;
            ForEachRenderer(r => r.SetPropertyBlock(null));
            _previousHealth = -1;
            
            if (fireEffects)
            {
                fireEffects.ResetFire();
            }
            
            if (hullShake)
            {
                hullShake.SetActive(false);
            }
            
            gameObject.SetActive(false); // Hide the object instead of destroying it
        }

        /// <summary>
        /// Only the position is set here. Rotation, turret and effects wait for the first SetState.
        /// </summary>
        public void Init(VehicleState vehicleState, World world)
        {
            transform.position = vehicleState._position.FromVec3();
        }

        public void SetState(VehicleState vehicleState)
        {
            transform.position = vehicleState._position.FromVec3();
            // The rotation is in degrees, measured from +Z toward +X. For example, 0 gives forward
            // (0,0,1) and 90 gives (1,0,0).
            float radians = vehicleState._rotationBottom * Mathf.Deg2Rad;
            transform.forward = new Vector3(MathF.Sin(radians), 0f, MathF.Cos(radians));

            if (!visualSmoother.IsSmoothingPosition)
            {
                visualSmoother.SetSmoothPosition(true);
            }
            
            // Only the X component of the turret rotation is used.
            visualObject.SetTopRotation(vehicleState._rotationTop.X);
            visualObject.SetMoveSpeed(vehicleState._throttle, vehicleState._steering);

            // Only a drop in health flashes. Equal or higher health does not.
            if (_previousHealth >= 0 && vehicleState._health < _previousHealth)
            {
                TriggerHitFlash();
            }

            _previousHealth = vehicleState._health;
            if (fireEffects)
            {
                fireEffects.UpdateHealth(vehicleState._health, 300f);
            }

            if (hullShake)
            {
                // Recomputed on every state. With the default threshold of 0.45, the shake is on
                // while health is below 135 and turns off again at 135 or above.
                hullShake.SetActive(vehicleState._health < 300f * hullShakeThreshold);
            }
        }
    }
}
