using System;
using System.Collections.Generic;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Hellmets.Game.Gameplay;
using Hellmets.Game.Gameplay.Hellmet;
using Hellmets.Game.Utils;
using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Hellmets.Game
{
    /// <summary>
    /// Starts the map visuals (terrain, cutouts over the burrows, theme, music, music pulse) and
    /// keeps the pooled views in step with the simulated world, entity by entity id.
    /// </summary>
    public class WorldRenderer : MonoBehaviour
    {
        [Inject] private IAudioManager _audioManager;

        [SerializeField] private MapRenderer mapRenderer;
        [Tooltip("Post-Processing der Spielkamera; an oder aus je nach MapTheme.")]
        [SerializeField] private GameObject postProcessing;
        [Tooltip("Optional. Modell des Basishauses; leer = nur ein Ankerpunkt fuer die Kamera.")]
        [SerializeField] private GameObject baseHousePrefab;
        [Tooltip("Aussparung im Terrain ueber jedem Basishaus (Einblick in den Bau), in Zellen.")]
        [SerializeField] private Vector2 burrowCutoutSize = new Vector2(4f, 4f);

        private readonly Dictionary<byte, Item> _items = new Dictionary<byte, Item>();
        private readonly Dictionary<(byte, PredictionId), ProjectileScript> _projectiles =
            new Dictionary<(byte, PredictionId), ProjectileScript>();
        private readonly Dictionary<byte, VehicleScript> _vehicles = new Dictionary<byte, VehicleScript>();
        private readonly Dictionary<byte, TowerScript> _towers = new Dictionary<byte, TowerScript>();
        private readonly Dictionary<byte, HellmetAnimator> _hellmets = new Dictionary<byte, HellmetAnimator>();
        /// <summary>
        /// Base id each pooled vehicle view is tinted for (its driver's base, 0 = none).
        /// </summary>
        private readonly Dictionary<VehicleScript, byte> _vehicleTint = new Dictionary<VehicleScript, byte>();
        private readonly Dictionary<byte, Transform> _baseHouses = new Dictionary<byte, Transform>();

        private World _world;
        private int _lastEventTick = -1;
        private bool _playsThemeMusic;

        /// <summary>
        /// Draws the map once per match: theme of the backdrop scene, terrain, burrow cutouts,
        /// base houses and the music pulse.
        /// </summary>
        public void Init(World world, string mapName)
        {
            mapRenderer.gameObject.SetActive(true);

            var provider = FindFirstObjectByType<MapThemeProvider>();
            if (provider && provider.Theme)
            {
                ApplyTheme(provider.Theme);
            }
            else
            {
                Debug.Log($"[WorldRenderer] Kein MapTheme fuer Karte '{mapName}' -- Standardaussehen.");
            }

            mapRenderer.DrawMap(world);

            var cutouts = new List<Rect>();
            foreach (BaseState baseState in world._bases)
            {
                float x = baseState._baseHousePosition._x;
                float z = baseState._baseHousePosition._y;
                cutouts.Add(new Rect(x - burrowCutoutSize.x * 0.5f, z - burrowCutoutSize.y * 0.5f,
                    burrowCutoutSize.x, burrowCutoutSize.y));

                GameObject house = baseHousePrefab ? Instantiate(baseHousePrefab) : new GameObject();
                house.name = "BaseHouse " + baseState._id;
                house.transform.position = new Vector3(x, MapRenderer.SampleMeshHeight(world._visualHeightMap, x, z), z);
                house.SetActive(true);
                _baseHouses[baseState._id] = house.transform;
            }

            mapRenderer.ApplyCutouts(cutouts);

            foreach (MusicPulse pulse in FindObjectsByType<MusicPulse>(FindObjectsSortMode.None))
            {
                pulse.Init(_audioManager);
            }
        }

        /// <summary>
        /// Terrain look, music, ambient light and post-processing of the map's theme.
        /// </summary>
        private void ApplyTheme(MapTheme theme)
        {
            mapRenderer.ApplyTheme(theme);

            if (theme.Music)
            {
                _audioManager.PlayMusic(theme.Music);
                _playsThemeMusic = true;
            }

            if (theme.OverrideAmbient)
            {
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = theme.AmbientSky;
                RenderSettings.ambientEquatorColor = theme.AmbientEquator;
                RenderSettings.ambientGroundColor = theme.AmbientGround;
            }

            if (postProcessing)
            {
                postProcessing.SetActive(theme.EnablePostProcessing);
            }
        }

        /// <summary>
        /// Spawns, updates and releases views so that exactly the world's entities are shown.
        /// Events of other players (bots, towers, remote players) play here once per tick; the
        /// local player's own play in ExecuteOwnEvents.
        /// </summary>
        public void ApplyWorld(World world)
        {
            _world = world;
            ObjectPool pool = ObjectPool.Instance;

            Sync(world._items, _items, s => s._id, pool.ItemPool,
                (view, s) => view.Init(s, world), (view, s) => view.SetState(s));
            // A shot numbered per owner keeps its view when the server's spawn (with an id) replaces
            // the predicted one (id 0): both share the prediction id.
            Sync(world._projectiles, _projectiles, s => (s._predictionId._predictionId != 0 ? (byte)0 : s._id, s._predictionId), pool.ProjectilePool,
                (view, s) => view.Init(s, world), (view, s) => view.SetState(s));
            Sync(world._vehicles, _vehicles, s => s._id, pool.VehiclePool,
                (view, s) => view.Init(s, world), SetVehicleState);
            Sync(world._towers, _towers, s => s._id, pool.TowerPool,
                (view, s) => { view.Init(s, world); Tint(view, s._ownerId); }, (view, s) => view.SetState(s));
            // After the vehicles, so a hellmet finds the tank it sits in.
            Sync(world._hellmets, _hellmets, s => s._id, pool.HellmetPool,
                (view, s) => Tint(view, s._playerId), SetHellmetState);

            if (world._tick > _lastEventTick)
            {
                _lastEventTick = world._tick;
                PlayEvents(world, MatchData.Instance ? MatchData.Instance.LocalBaseId : 0, false);
            }
        }

        /// <summary>
        /// Plays the local player's events of this tick: tracers, tank fire and melee hits.
        /// </summary>
        public void ExecuteOwnEvents(World world, int localPlayerId)
        {
            PlayEvents(world, localPlayerId, true);
        }

        private void PlayEvents(World world, int localPlayerId, bool own)
        {
            foreach (HitScanEvent evt in world._hitScanEvents)
            {
                if ((evt._playerId == localPlayerId) == own)
                {
                    ObjectPool.Instance.HitScanPool.Get().Init(evt, evt._isPrimary);
                }
            }

            var hellmet = new HellmetState();
            foreach (byte vehicleId in world._vehicleFireEvents)
            {
                var vehicle = new VehicleState();
                if (world.GetVehicleById(vehicleId, ref vehicle) != -1 &&
                    world.GetHellmetById(vehicle._driverId, ref hellmet) != -1 &&
                    (hellmet._playerId == localPlayerId) == own &&
                    _vehicles.TryGetValue(vehicleId, out VehicleScript view))
                {
                    view.VisualObject.DoFire();
                }
            }

            foreach (byte hellmetId in world._meleeHitEvents)
            {
                if (world.GetHellmetById(hellmetId, ref hellmet) != -1 &&
                    (hellmet._playerId == localPlayerId) == own &&
                    _hellmets.TryGetValue(hellmetId, out HellmetAnimator view))
                {
                    view.DoMeleeHit();
                }
            }
        }

        /// <summary>
        /// Releases every view, the base houses and the terrain before the game scene unloads.
        /// </summary>
        public void UnloadMapVisuals()
        {
            ReleaseAll(_hellmets, ObjectPool.Instance.HellmetPool);
            ReleaseAll(_items, ObjectPool.Instance.ItemPool);
            ReleaseAll(_projectiles, ObjectPool.Instance.ProjectilePool);
            ReleaseAll(_vehicles, ObjectPool.Instance.VehiclePool);
            ReleaseAll(_towers, ObjectPool.Instance.TowerPool);
            ObjectPool.Instance.HitScanPool.ReleaseAll();

            foreach (Transform house in _baseHouses.Values)
            {
                if (house)
                {
                    Destroy(house.gameObject);
                }
            }

            _baseHouses.Clear();
            mapRenderer.gameObject.SetActive(false);

            if (_playsThemeMusic)
            {
                _audioManager.StopMusic();
                _playsThemeMusic = false;
            }

            _world = null;
            _lastEventTick = -1;
        }

        public bool TryGetHellmetView(byte hellmetId, out Transform view)
        {
            view = _hellmets.TryGetValue(hellmetId, out HellmetAnimator hellmet) ? hellmet.transform : null;
            return view;
        }

        /// <summary>
        /// The base house of a base, null before Init or for an unknown id.
        /// </summary>
        public Transform BaseHouse(byte baseId)
        {
            return _baseHouses.TryGetValue(baseId, out Transform house) ? house : null;
        }

        private void SetVehicleState(VehicleScript view, VehicleState state)
        {
            view.SetState(state);

            var driver = new HellmetState();
            byte owner = state._driverId != 0 && _world.GetHellmetById(state._driverId, ref driver) != -1
                ? driver._playerId
                : (byte)0;
            if (!_vehicleTint.TryGetValue(view, out byte tinted) || tinted != owner)
            {
                _vehicleTint[view] = owner;
                Tint(view, owner);
            }
        }

        /// <summary>
        /// In a vehicle the hellmet sits in the tank's attach point (its animator then holds);
        /// otherwise it stands at its own position and faces its yaw.
        /// </summary>
        private void SetHellmetState(HellmetAnimator view, HellmetState state)
        {
            Transform hellmet = view.transform;
            if (state._vehicleId != 0 && _vehicles.TryGetValue(state._vehicleId, out VehicleScript vehicle))
            {
                Transform attachPoint = vehicle.VisualObject.HellmetAttachPoint.transform;
                if (hellmet.parent != attachPoint)
                {
                    hellmet.SetParent(attachPoint, false);
                    hellmet.localPosition = Vector3.zero;
                    hellmet.localRotation = Quaternion.identity;
                }
            }
            else
            {
                if (hellmet.parent)
                {
                    hellmet.SetParent(null, true);
                }

                hellmet.position = state._position.FromVec3();
                hellmet.rotation = Quaternion.Euler(0f, state._rotation, 0f);
            }

            Vector3 velocity = state._velocity.FromVec3();
            if (velocity.sqrMagnitude < 0.0001f)
            {
                view.StopAnimation();
            }
            else
            {
                view.SetVelocity(velocity);
            }
        }

        /// <summary>
        /// Team colour of a base on every particle tinter below the view; 0 or an id without a
        /// colour leaves the effects as they are.
        /// </summary>
        private static void Tint(Component view, byte baseId)
        {
            Color[] colors = MatchData.Instance.colors;
            if (baseId < 1 || baseId > colors.Length)
            {
                return;
            }

            foreach (ParticleTeamColorTinter tinter in view.GetComponentsInChildren<ParticleTeamColorTinter>())
            {
                tinter.SetColor(colors[baseId - 1]);
            }
        }

        private static void Sync<TKey, TState, TView>(List<TState> states, Dictionary<TKey, TView> views,
            Func<TState, TKey> key, ComponentPool<TView> pool, Action<TView, TState> init,
            Action<TView, TState> setState) where TView : Component
        {
            var seen = new HashSet<TKey>();
            foreach (TState state in states)
            {
                TKey id = key(state);
                seen.Add(id);
                if (!views.TryGetValue(id, out TView view))
                {
                    view = pool.Get();
                    views[id] = view;
                    init(view, state);
                }

                setState(view, state);
            }

            if (seen.Count == views.Count)
            {
                return;
            }

            foreach (TKey id in new List<TKey>(views.Keys))
            {
                if (!seen.Contains(id))
                {
                    pool.Release(views[id]);
                    views.Remove(id);
                }
            }
        }

        private static void ReleaseAll<TKey, TView>(Dictionary<TKey, TView> views, ComponentPool<TView> pool)
            where TView : Component
        {
            foreach (TView view in views.Values)
            {
                pool.Release(view);
            }

            views.Clear();
        }
    }
}
