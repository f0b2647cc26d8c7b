/*
 * Shows one pickup item from an ItemState. Init places it, turns on position smoothing on the
 * visual child, derives a bob phase from the item id, switches on the single mesh for the item
 * type, and lets the optional ItemGlow color it. Types without a mesh fall back to a gray box with
 * a warning. SetState moves the root on later updates, Update spins it, and LateUpdate adds a
 * sine-shaped height offset to the visual child. Reset hides the object, turns smoothing off,
 * hides the glow and switches every mesh off, so the next Init starts with no mesh active.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Game.Utils;
using UnityEngine;

namespace Hellmets.Game.Gameplay
{
    public class Item : MonoBehaviour, IPoolObject<ItemState>
    {
        /// <summary>
        /// Child that carries the meshes; the bob offset in LateUpdate is applied to its local
        /// position.
        /// </summary>
        [SerializeField] PositionSmoother visualObject;
        /// <summary>
        /// Spin speed in degrees per second.
        /// </summary>
        [SerializeField] float rotationSpeed;

        [Header("Schwebe-Animation (rein visuell)")]
        [SerializeField] float bobAmplitude = 0.15f;
        [SerializeField] float bobFrequency = 2.5f;

        /// <summary>
        /// Per-item offset in radians into the bob sine, set in Init from the item id.
        /// </summary>
        float _bobPhase;

        [Header("ItemMeshes")] [SerializeField]
        GameObject grayBox;

        [SerializeField] GameObject medKit;
        [SerializeField] GameObject pistole;
        [SerializeField] GameObject bazooka;
        [SerializeField] GameObject ammo;
        [SerializeField] GameObject granade;
        [SerializeField] GameObject mortar;
        [SerializeField] GameObject rifle;
        [SerializeField] GameObject shotgun;
        [SerializeField] GameObject heart;

        [Tooltip("Optional. Laesst das Item leuchten, damit es auf Distanz auffaellt.")]
        [SerializeField] ItemGlow glow;

        public PositionSmoother VisualObject => visualObject;

        /// <summary>
        /// Moves the root straight to the state position. Smoothing is only switched on when it is
        /// off, so repeated updates don't call SetSmoothPosition again.
        /// </summary>
        public void SetState(ItemState state)
        {
            transform.position = state._position.FromVec3();
            if (!visualObject.IsSmoothingPosition)
            {
                visualObject.SetSmoothPosition(true);
            }
        }

        public void Update()
        {
            // Transform.Rotate with an axis rotates in local space by default, so this spins
            // around the item's own up axis.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime);
        }

        void LateUpdate()
        {
            // LateUpdate statt Update: Der PositionSmoother setzt seinen Kindobjekt-Versatz in seinem eigenen
            // Update (SmoothPosition) -- mit der Standard-Script-Reihenfolge konnte der Bob vor oder nach
            // dem Smoothen laufen, der absoluten localPosition-Schreibzugriffe waren dann nicht aufeinander
            // abgestimmt. Als sinusfoermiger Offset obendrauf, also addiert -- nicht absolut auf localPosition
            // zu schreiben, sonst droht wieder ein Schreibkampf mit dem Smoother um dieselbe Komponente.
            float bob = Mathf.Sin(Time.time * bobFrequency + _bobPhase) * bobAmplitude;
            // E.g. with frequency 2.5, amplitude 0.15, phase 0 and Time.time 1, bob is
            // sin(2.5)·0.15 ≈ 0.09 units.
            visualObject.transform.localPosition += Vector3.up * bob;
        }

        public void Reset()
        {
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            visualObject.transform.localScale = Vector3.one;
            transform.SetParent(null);
            gameObject.SetActive(false);

            // Turns smoothing off so the next Init, which turns it back on, starts from a placed
            // position.
            VisualObject.SetSmoothPosition(false);

            if (glow)
            {
                glow.Hide();
            }

            // All ten meshes go off because Init only switches one on. Without this, a reused item
            // could show the mesh of its previous type as well.
            ammo.SetActive(false);
            medKit.SetActive(false);
            pistole.SetActive(false);
            bazooka.SetActive(false);
            granade.SetActive(false);
            shotgun.SetActive(false);
            mortar.SetActive(false);
            rifle.SetActive(false);
            heart.SetActive(false);
            grayBox.SetActive(false);
        }

        public void Init(ItemState state, World world)
        {
            // Same placement as SetState, for the first state of this item.
            transform.position = state._position.FromVec3();
            if (!visualObject.IsSmoothingPosition)
            {
                visualObject.SetSmoothPosition(true);
            }
			
            // _id kommt aus dem Pool (ItemState.Create(), byte-Wrap) und ist nur innerhalb eines Laufs
            // eindeutig -- fuer einen versetzten Phasenstart reicht das allemal.
            _bobPhase = state._id * 0.9f;

            switch (state._itemType)
            {
                case Core.ECS.Types.ItemType.Ammo:
                    ammo.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.Health:
                    medKit.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.Pistol:
                    pistole.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.BazookaRocket:
                    bazooka.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.Granade:
                    granade.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.Rifle:
                    rifle.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.MortarShell:
                    mortar.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.Shotgun:
                    shotgun.SetActive(true);
                    break;
                case Core.ECS.Types.ItemType.BigHeart:
                    heart.SetActive(true);
                    break;
                default:
                    // Reached for any item type without a listed case.
                    grayBox.SetActive(true);
                    Debug.LogWarning(
                        $"[Item] Keine Darstellung fuer {state._itemType} -- " +
                        "ersatzweise die graue Kiste. Modell im Item-Prefab ergaenzen und in Item.Init eintragen.");
                    break;
            }

            if (glow)
            {
                // The glow takes type and id to pick its color and pulse phase.
                glow.Apply(state._itemType, state._id);
            }
        }
    }
}
