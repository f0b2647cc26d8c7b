using Hellmets.Game.Gameplay;
using Hellmets.Game.Gameplay.Hellmet;
using UnityEngine;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// The game scene's pools of entity and event views. One instance per scene, reachable
    /// through Instance.
    /// </summary>
    public class ObjectPool : MonoBehaviour
    {
        public static ObjectPool Instance { get; private set; }

        [Header("Prefabs")]
        [SerializeField] private Item itemPrefab;
        [SerializeField] private ProjectileScript projectilePrefab;
        [Tooltip("Fahrzeug-Prefab (Panzer mit TankScript als visualObject).")]
        [SerializeField] private VehicleScript vehiclePrefab;
        [SerializeField] private TowerScript towerPrefab;
        [Tooltip("Hellmet-Prefab; der HellmetAnimator sitzt auf der Wurzel des Prefabs.")]
        [SerializeField] private HellmetAnimator hellmetPrefab;
        [SerializeField] private HitScanScript hitScanPrefab;

        public ComponentPool<Item> ItemPool { get; private set; }
        public ComponentPool<ProjectileScript> ProjectilePool { get; private set; }
        public ComponentPool<VehicleScript> VehiclePool { get; private set; }
        public ComponentPool<TowerScript> TowerPool { get; private set; }
        public ComponentPool<HellmetAnimator> HellmetPool { get; private set; }
        public ComponentPool<HitScanScript> HitScanPool { get; private set; }

        private void Awake()
        {
            // The pools are built in Awake, so nothing may use Instance or a pool before this
            // object has woken.
            Instance = this;
            ItemPool = new ComponentPool<Item>(itemPrefab, item => item.Reset());
            // A projectile's Reset is its detonation (explosion, force, sound).
            ProjectilePool = new ComponentPool<ProjectileScript>(projectilePrefab, projectile => projectile.Reset());
            VehiclePool = new ComponentPool<VehicleScript>(vehiclePrefab, vehicle => vehicle.Reset());
            TowerPool = new ComponentPool<TowerScript>(towerPrefab, tower => tower.Reset());
            // Hellmets use a local reset rather than a method on the component.
            HellmetPool = new ComponentPool<HellmetAnimator>(hellmetPrefab, ResetHellmet);
            HitScanPool = new ComponentPool<HitScanScript>(hitScanPrefab, hitScan => hitScan.Reset());
        }

        private static void ResetHellmet(HellmetAnimator hellmet)
        {
            // Out of a vehicle first, so deactivating never hides it with the tank.
            hellmet.transform.SetParent(null);
            // The animation stops while the object is still active; deactivation comes last.
            hellmet.StopAnimation();
            hellmet.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Only the current instance clears the reference, as in CameraManager.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
