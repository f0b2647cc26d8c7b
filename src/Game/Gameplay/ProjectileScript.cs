/*
 * Presents one pooled projectile: a grenade, a bazooka rocket or a mortar shell. Init places it,
 * switches on the matching mesh and plays the launch sound, with a muzzle flash only for the
 * bazooka. Unknown types fall back to the spinning grenade with a warning. SetState moves it and,
 * for mortar and bazooka, turns it along its velocity. Reset acts as the impact: it spawns the
 * explosion, pushes nearby rigidbodies, plays the explosion sound and detaches both trails so they
 * fade out on their own while fresh copies take their place. Only then does it clear the transform
 * and hide every mesh.
 */
using System;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Game.Utils;
using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using Logger = Hellmets.Core.Utils.Logger;
using Random = System.Random;

namespace Hellmets.Game.Gameplay
{
    public class ProjectileScript : MonoBehaviour, IPoolObject<ProjectileState>
    {
        [Inject] IAudioManager _audioManager;

        [SerializeField] PositionSmoother visualObject;
        [SerializeField] BoxRotator granadeRotator;
        /// <summary>
        /// Seconds a detached trail survives when its particle systems yield a lifetime of 0, for
        /// example when it has none.
        /// </summary>
        [SerializeField] float trailFallbackLifetime = 3f;

        [Header("Meshes")] [SerializeField] GameObject rocket;
        [SerializeField] GameObject granade;
        [SerializeField] GameObject mortar;

        [Header("Particles")] [SerializeField] public GameObject explosion;
        [SerializeField] GameObject trailRoot;
        [SerializeField] GameObject trailMortar;

        [Header("Sounds")] [SerializeField] AudioClip bazookaSound;
        [SerializeField] AudioClip explosionSound;
        [SerializeField] AudioClip mortarLaunchSound;
        
        [Header("Muendungsfeuer")]
        [Tooltip("Gespawnt am Abschussort, ausgerichtet auf die Muendungsgeschwindigkeit. Selbstzerstoerung " +
                 "ueber die Stop Action des Partikelsystems, wie beim explosion-Prefab weiter unten -- kein " +
                 "manuelles Destroy noetig.")]
        [SerializeField] GameObject muzzleFlashPrefab;

        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc. At most 10 colliders are reported per
        /// explosion; any more are ignored.
        /// </summary>
        Collider[] colliders = new Collider[10];

        public void Init(ProjectileState state, World world)
        {
            transform.position = state._position.FromVec3();
            switch (state._projectileType)
            {
                case ProjectileType.Granade:
                {
                    granade.SetActive(true);
                    // Only the grenade and the fallback start the rotator; rocket and mortar are
                    // turned by SetState instead.
                    granadeRotator.Rotate(180, 360);
                    break;
                }
                case ProjectileType.Bazooka:
                {
                    rocket.SetActive(true);
                    _audioManager.PlaySFX(bazookaSound, transform.position);
                    Muzzle(state);
                    break;
                }
                case ProjectileType.Mortar:
                {
                    mortar.SetActive(true);
                    _audioManager.PlaySFX(mortarLaunchSound, transform.position);
                    break;
                }
                default:
                {
                    granade.SetActive(true);
                    granadeRotator.Rotate(180, 360);
                    Debug.LogWarning(
                        $"[Projectile] Keine Darstellung fuer {state._projectileType} -- " +
                        "ersatzweise die Granate. Modell im Prefab ergaenzen und in ProjectileScript.Init eintragen.");
                    break;
                }
            }
        }

        /// <summary>
        /// Spawns the flash at the projectile facing its launch velocity.
        /// </summary>
        void Muzzle(ProjectileState state)
        {
            // A squared speed of 0.0001 or less (speed 0.01 or less) is skipped, since
            // LookRotation needs a non-zero direction.
            if (!muzzleFlashPrefab || state._linearVelocity.LengthSquared() <= 0.0001f)
            {
                return;
            }

            Instantiate(muzzleFlashPrefab, transform.position,
                Quaternion.LookRotation(state._linearVelocity.FromVec3()));
        }

        public void SetState(ProjectileState state)
        {
            transform.position = state._position.FromVec3();
            switch (state._projectileType)
            {
                // Only these two types face their velocity; the grenade keeps the rotation set by
                // its rotator.
                case ProjectileType.Mortar:
                case ProjectileType.Bazooka:
                    transform.rotation = Quaternion.LookRotation(state._linearVelocity.FromVec3());
                    break;
            }
        }

        public void Reset()
        {
            // The impact effects run first, while the transform is still at the impact point,
            // before it is reset to the origin.
            Instantiate(explosion, transform.position, Quaternion.identity);
            int count = Physics.OverlapSphereNonAlloc(transform.position, 5, colliders);
            for (int i = 0; i < count; i++)
            {
                if(colliders[i].TryGetComponent(out Rigidbody rigidbody))
                {
                     // Impulse of 15 within radius 5, weaker the farther a body is from the
                     // center. The upwards modifier of 15 shifts the apparent center downward,
                     // which lifts bodies.
                     rigidbody.AddExplosionForce(15f,transform.position, 5, 15f, ForceMode.Impulse);
                }
            }

            _audioManager.PlaySFX(explosionSound, transform.position);
            
            // The trails are detached before the object is deactivated below. Otherwise they would
            // be deactivated with it and vanish at once.
            ReleaseTrailBazooka();
            ReleaseTrailMortar();

            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            visualObject.transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);

            // All meshes go off, because Init only switches one on.
            rocket.SetActive(false);
            granade.SetActive(false);
            mortar.SetActive(false);
        }

        /// <summary>
        /// A clone with the same parent, name and local transform takes the trail's place, so the
        /// pooled projectile has a fresh trail on its next use. The original is unparented in place
        /// to fade out.
        /// </summary>
        void ReleaseTrailBazooka()
        {
            if (!trailRoot)
            {
                return;
            }

            var trail = trailRoot;

            var replacement = Instantiate(trail, trail.transform.parent);
            replacement.transform.localPosition = trail.transform.localPosition;
            replacement.transform.localRotation = trail.transform.localRotation;
            replacement.transform.localScale = trail.transform.localScale;
            replacement.name = trail.name;
            trailRoot = replacement;

            trail.transform.SetParent(null, worldPositionStays: true);

            // Das abgehaengte Original laeuft aus: Emission stoppen und warten, bis die letzten Partikel
            // verglueht sind.
            float lifetime = 0f;
            foreach (var ps in trail.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var main = ps.main;
                // The longest duration plus maximum start lifetime among the particle systems.
                // E.g. duration 2 and lifetime 1.5 gives 3.5 seconds.
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }

            Destroy(trail, lifetime > 0f ? lifetime : trailFallbackLifetime);
        }

        /// <summary>
        /// Same clone, detach and fade-out steps as ReleaseTrailBazooka, applied to the mortar
        /// trail.
        /// </summary>
        void ReleaseTrailMortar()
        {
            if (!trailMortar)
            {
                return;
            }

            var trail = trailMortar;

            var replacement = Instantiate(trail, trail.transform.parent);
            replacement.transform.localPosition = trail.transform.localPosition;
            replacement.transform.localRotation = trail.transform.localRotation;
            replacement.transform.localScale = trail.transform.localScale;
            replacement.name = trail.name;
            trailMortar = replacement;

            trail.transform.SetParent(null, worldPositionStays: true);

            // Das abgehaengte Original laeuft aus: Emission stoppen und warten, bis die letzten Partikel
            // verglueht sind.
            float lifetime = 0f;
            foreach (var ps in trail.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var main = ps.main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }

            Destroy(trail, lifetime > 0f ? lifetime : trailFallbackLifetime);
        }
    }
}
