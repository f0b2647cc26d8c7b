/*
 * Pooled view of a tower. Init places it and tints it for its owner. SetState starts a hit flash
 * whenever health drops and forwards health to the fire effects. Reset spawns the destroy effect,
 * restores defaults and deactivates the object for reuse. Update fades the flash through one
 * MaterialPropertyBlock shared by every renderer. Awake caches the renderers, including inactive
 * ones, and their original shared materials so a tint can be undone.
 */
using System;
using Hellmets.Core.ECS.Entities;
using Hellmets.Game.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hellmets.Game.Gameplay
{
    public class TowerScript : MonoBehaviour, IPoolObject<TowerState>
    {
        [SerializeField] private GameObject destroyEffectPrefab;
        [SerializeField] private DamageFireEffects fireEffects;
        [SerializeField] private float flashDuration = 0.15f;
        
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color FlashColor = new Color(4f, 4f, 4f, 1f); // over-bright, needs Bloom to read as a flash
        private Renderer[] _renderers;
        /// <summary>
        /// Parallel to _renderers by index. It is captured in Awake before any tint is applied,
        /// which lets ApplyTeamColor restore the originals.
        /// </summary>
        private Material[][] _untintedMaterials;
        private MaterialPropertyBlock _flashPropertyBlock;
        private float _flashTimer;
        /// <summary>
        /// -1 means no health has been seen yet, so the first SetState after Reset only records the
        /// value and does not flash.
        /// </summary>
        private int _previousHealth = -1;

        private void Awake()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            _untintedMaterials = Array.ConvertAll(_renderers, r => r.sharedMaterials);
            _flashPropertyBlock = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (_flashTimer <= 0f)
            {
                return;
            }

            _flashTimer -= Time.deltaTime;
            // t falls from 1 to 0 over flashDuration. Example: with a duration of 0.15 and 0.075
            // left, t is 0.5 and the color is halfway between white and FlashColor.
            float t = Mathf.Clamp01(_flashTimer / flashDuration);
            if (t <= 0f)
            {
                // Removing the block drops the override so the material's own color shows again.
                // Because the timer is now at zero or below, later Updates return early.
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
                // Unity's null check skips renderers that have been destroyed since Awake.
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
            if (destroyEffectPrefab)
            {
                // The effect is spawned at the tower's current position, before that position is
                // reset below.
                Instantiate(destroyEffectPrefab, transform.position, Quaternion.identity);
            }
            
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            _flashTimer = 0f;
            // Cleared here so a reused tower does not reappear mid-flash.
            ForEachRenderer(r => r.SetPropertyBlock(null));
            _previousHealth = -1;
            
            if (fireEffects)
            {
                fireEffects.ResetFire();
            }
            
            gameObject.SetActive(false); // Hide the object instead of destroying it
        }

        public void Init(TowerState state, World world)
        {
            // Init does not touch _previousHealth. Reset is what returns it to -1.
            transform.position = state._position.FromVec3();
            ApplyTeamColor(state._ownerId);
        }

        public void SetState(TowerState state)
        {
            // Only a drop in health flashes. Equal or higher health does not.
            if (_previousHealth >= 0 && state._health < _previousHealth)
            {
                TriggerHitFlash();
            }

            _previousHealth = state._health;
            if (fireEffects)
            {
                fireEffects.UpdateHealth(state._health, 150f);
            }
        }

        private void ApplyTeamColor(byte ownerId)
        {
            // Owner ids are 1-based into the colours array. 0 or anything past the array end
            // puts the untinted materials back, so a reused tower drops its last owner's tint.
            if (ownerId < 1 || ownerId > MatchData.Instance.colors.Length)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    if (_renderers[i])
                    {
                        // Assigning the cached shared materials also discards any per-instance
                        // copies created by an earlier r.material tint.
                        _renderers[i].sharedMaterials = _untintedMaterials[i];
                    }
                }
                return;
            }

            Color teamColor = MatchData.Instance.colors[ownerId-1];
            foreach (Renderer r in _renderers)
            {
                if (r)
                {
                    r.material.color = teamColor; // per-instance copy; shared prefab material stays untouched
                }
            }
        }
    }
}
