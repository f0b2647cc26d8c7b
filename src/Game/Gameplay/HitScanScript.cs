/*
 * Draws one hit-scan shot as a short-lived object that travels along the shot line. Init places it
 * at the event origin facing the shot direction. For hits on hard surfaces it spawns an impact
 * effect at the true hit point, and only for the primary call it plays the shot sound and spawns a
 * muzzle flash. Update then pushes it forward from _startPos at moveSpeed until it reaches
 * _maxLength. Once its lifetime passes 0.1 seconds it releases itself to
 * ObjectPool.Instance.HitScanPool. Reset puts it back into an inactive state at the origin with
 * the timer cleared.
 */
using System;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Hellmets.Game.Utils;
using Hellmets.Services.Interfaces;
using Newtonsoft.Json;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Audio;


namespace Hellmets.Game.Gameplay
{
    public class HitScanScript : MonoBehaviour, IEventObject<HitScanEvent>
    {
        [Inject] IAudioManager _audioManager;
        HitScanEvent _rendererShootEvent;
        /// <summary>
        /// Travel speed in world units per second along transform.forward.
        /// </summary>
        [SerializeField] float moveSpeed = 100f;
        [Tooltip("Verkuerzt die sichtbare Flugstrecke. Das Geschoss-Partikel ist in Flugrichtung gestreckt und ragt " +
                 "deshalb ueber seinen eigenen Transform hinaus -- ohne diesen Abzug schiebt es sich sichtbar in das " +
                 "getroffene Ziel hinein bzw. darueber hinaus, obwohl die Trefferdistanz aus der Simulation stimmt. " +
                 "Rein optisch.")]
        [SerializeField] float visualLengthTrim = 0.5f;
        [SerializeField] AudioResource shotSound;
        [Tooltip("Muendungsfeuer, gespawnt an evt._origin. Selbstzerstoerung ueber die Stop Action des " +
                 "Partikelsystems -- genau wie beim explosion-Prefab in ProjectileScript, hier also kein " +
                 "manuelles Destroy noetig.")]
        [SerializeField] GameObject muzzleFlashPrefab;
        [Tooltip("Einschlag (Funken/Rauch/Decal), gespawnt am Ende des Strahls -- nur bei einer HARTEN " +
                 "Flaeche (Wand, Gelaende, Panzer), siehe evt._isSurfaceHit. An einer Spielfigur bewusst nicht: " +
                 "ein Einschussloch mitten auf einem Hellmet sah aus wie ein Fehler. Selbstzerstoerung wie beim " +
                 "Muendungsfeuer, kein manuelles Destroy.")]
        [SerializeField] GameObject impactPrefab;

        /// <summary>
        /// Visible travel distance: the event length minus visualLengthTrim, floored at 0.
        /// </summary>
        float _maxLength;
        Vector3 _startPos;
        /// <summary>
        /// Seconds since Init, counted up in Update and cleared in Reset.
        /// </summary>
        float _timeAlive;

        void Update()
        {
            // Squared lengths are compared to avoid a square root. Once the end is reached,
            // movement stops but the object stays until the timer releases it.
            if ((transform.position - _startPos).sqrMagnitude < _maxLength * _maxLength)
            {
                var movement = moveSpeed * Time.deltaTime;
                // The position is rebuilt from _startPos along forward each frame rather than
                // stepped from the last position, so the result stays on the shot line.
                var distance = (transform.position - _startPos).magnitude + movement;
                // Clamps the last step onto the end point.
                // E.g. max 10, now at 9.5, 100 * 0.016 = 1.6 gives distance 11.1, placed at 10.
                if (distance > _maxLength)
                {
                    transform.position = _startPos + transform.forward * _maxLength;
                }
                else
                {
                    transform.position = _startPos + transform.forward * distance;
                }
            }

            // The check runs before the increment, so release happens on the first Update after
            // the accumulated time exceeds 0.1. At 0.016 s frames that is the 8th Update. The
            // release does not wait for the end point.
            if (_timeAlive > 0.1f)
            {
                ObjectPool.Instance.HitScanPool.Release(this);
            }
            _timeAlive += Time.deltaTime;
        }

        public void Reset()
        {
            _timeAlive = 0;
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);
            _startPos = Vector3.zero;
        }

        /// <summary>
        /// Calls without a flag are treated as the primary shot.
        /// </summary>
        public void Init(HitScanEvent evt) => Init(evt, isPrimary: true);

        public void Init(HitScanEvent evt, bool isPrimary)
        {
            var dir = evt._direction.FromVec3();
            // A secondary call scatters the direction by up to ±30 degrees in pitch and yaw,
            // picked at random.
            if (!isPrimary)
            {
                float spread = 30f;
                Quaternion q = Quaternion.Euler(
                    UnityEngine.Random.Range(-spread, spread),
                    UnityEngine.Random.Range(-spread, spread),
                    0f
                );

                dir = q * dir;
            }

            // Rotation is set from the possibly scattered dir, so the forward motion in Update
            // follows the scatter.
            transform.rotation = Quaternion.LookRotation(dir);
            transform.position = evt._origin.FromVec3();
            _startPos = evt._origin.FromVec3();
            // E.g. length 10 gives 9.5 with the default trim; length 0.3 gives 0, so the shot
            // never moves.
            _maxLength = Mathf.Max(0f, evt._length - visualLengthTrim);

            if (evt._isSurfaceHit && impactPrefab)
            {
                // The impact uses the untrimmed length, so it sits at the real hit point while the
                // visible shot stops short of it. For a secondary call it follows the scattered
                // dir.
                Vector3 hitPoint = _startPos + dir * evt._length;
                // Facing -dir turns the effect back toward the shooter.
                Instantiate(impactPrefab, hitPoint, Quaternion.LookRotation(-dir));
            }

            // Secondary calls stop here, so only the primary call plays the shot sound and spawns
            // the muzzle flash.
            if (!isPrimary)
            {
                return;
            }

            _audioManager.PlaySFX(shotSound, transform.position);

            if (muzzleFlashPrefab)
            {
                Instantiate(muzzleFlashPrefab, _startPos, transform.rotation);
            }
        }
    }
}
