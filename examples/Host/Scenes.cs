// Host example: plays the Unity engine's part (boot, scenes built in code, frame loop, typed input) for the game's scripts.
using System;
using System.Reflection;
using Hellmets.DALVAREX.common.Scripts;
using Hellmets.WelriRia.packs.WebDemoAssets.scripts;
using Hellmets.WelriRia.scripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Hellmets.Game;
using Hellmets.Game.Gameplay;
using Hellmets.Game.Gameplay.Hellmet;
using Hellmets.Game.Utils;
using Hellmets.Networking;
using Hellmets.Services.Installers;
using Hellmets.UI.Components;
using Hellmets.UI.Screens;
using Reflex.Core;
using Reflex.Injectors;
using Steamworks;
using Object = UnityEngine.Object;

namespace Hellmets.Host
{
    /// <summary>
    /// The scenes, built in code as a scene file would hold them: objects, components and the
    /// inspector values that the scripts read. Placeholder art only.
    /// </summary>
    public static class HostScenes
    {
        public static void RegisterAll()
        {
            SceneManager.RegisterScene("Boot", Boot);
            SceneManager.RegisterScene("MainMenu", () => { });
            SceneManager.RegisterScene("GameScene", GameScene);
            SceneManager.RegisterScene("Backdrop", Backdrop);
            SceneManager.RegisterScene("ExplosionShowcase", ExplosionShowcase);
            SceneManager.RegisterScene("OneButtonShowcase", OneButtonShowcase);
            SceneManager.RegisterScene("Quit", () => Make("Quit").AddComponent<Quit>());
            SceneManager.RegisterScene("Rotator", Rotator);
            SceneManager.RegisterScene("DestroyMe", DestroyMe);
            SceneManager.RegisterScene("CameraShake", CameraShake);
            SceneManager.RegisterScene("ShakeProjectile", ShakeProjectile);
        }

        /// <summary>
        /// Sets a serialized field (private ones too), as a scene file does for the inspector's values.
        /// </summary>
        public static T Set<T>(this T target, string field, object value) where T : Object
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null) { info.SetValue(target, value); return target; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static GameObject Make(string name, Transform parent = null, Vector3 localPosition = default, bool active = true)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.SetActive(active);
            return go;
        }

        private static GameObject MainCamera(float z)
        {
            GameObject camera = Make("Main Camera", null, new Vector3(0f, 2f, z));
            camera.AddComponent<Camera>();
            return camera;
        }

        private static GameObject Model(string name, Transform parent, bool active = true)
        {
            GameObject go = Make(name, parent, default, active);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(name, "_Color", "_BaseColor");
            return go;
        }

        private static ParticleSystem Particles(string name, Transform parent, bool active = true)
        {
            ParticleSystem system = Make(name, parent, default, active).AddComponent<ParticleSystem>();
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.yellow, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule colors = system.colorOverLifetime;
            colors.enabled = true;
            colors.color = gradient;
            return system;
        }

        // ---- Demo scenes (src/DALVAREX, src/WelriRia) ----

        public static void ExplosionShowcase() => Showcase<ExplosionSwitch>((switcher, shake) => switcher.cameraShake = shake);

        public static void OneButtonShowcase() => Showcase<ExplosionSwitchAndroid>((switcher, shake) => switcher.cameraShake = shake);

        // A camera with CameraShake and a switch over four placeholder explosions; Escape quits.
        private static void Showcase<T>(Action<T, CameraShake> wire) where T : MonoBehaviour
        {
            CameraShake shake = MainCamera(-10f).AddComponent<CameraShake>();
            GameObject explosions = Make("Explosions");
            wire(explosions.AddComponent<T>(), shake);
            for (int i = 1; i <= 4; i++)
                Particles("Explosion " + i, explosions.transform);
            Make("Quit").AddComponent<Quit>();
        }

        public static void Rotator()
        {
            MainCamera(-6f);
            GameObject turntable = Make("Turntable");
            turntable.AddComponent<Rotator>().rotationSpeed = 45f;
            Model("Model", turntable.transform);
        }

        public static void DestroyMe()
        {
            MainCamera(-6f);
            Particles("Effect", null).gameObject.AddComponent<ECdestroyMe>().deathtimer = 3f;
        }

        public static void CameraShake()
        {
            MainCamera(-8f).AddComponent<ECCameraShake>();
            Make("Shake Caller").AddComponent<ECCameraShakeCaller>();
        }

        // The camera's Animator gets the trigger; a UI button stands in for the projectile's hit.
        public static void ShakeProjectile()
        {
            Animator animator = MainCamera(-8f).AddComponent<Animator>();
            ECCameraShakeProjectile projectile = Make("Projectile").AddComponent<ECCameraShakeProjectile>();
            projectile.CamerShakeAnimator = animator;
            Make("Demo UI").AddComponent<UIDocument>().rootVisualElement.Add(new Button(projectile.ShakeCamera) { text = "Kamera schuetteln" });
        }

        // ---- The game ----

        /// <summary>
        /// Resets the engine, builds the root container from RootInstaller and injects every new
        /// hierarchy before it wakes (Reflex's part).
        /// </summary>
        public static Container CreateRoot()
        {
            EngineLoop.Reset();
            var builder = new ContainerBuilder();
            Make("RootInstaller").AddComponent<RootInstaller>().InstallBindings(builder);
            Container container = builder.Build();
            EngineLoop.BeforeAwake = go => GameObjectInjector.InjectRecursive(go, container);
            return container;
        }

        // The game as it starts: Boot, then GameScene and the map's backdrop additively.
        public static void LoadGame()
        {
            SceneManager.LoadScene("Boot");
            SceneManager.LoadScene("GameScene", LoadSceneMode.Additive);
            SceneManager.LoadScene("Backdrop", LoadSceneMode.Additive);
        }

        public static void Boot()
        {
            Make("SteamManager").AddComponent<SteamManager>();
            Make("MatchData").AddComponent<MatchData>();
            Make("AudioPlayer").AddComponent<AudioPlayer>();
            GameObject dialog = Make("ConfirmationBox");
            dialog.AddComponent<UIDocument>();
            dialog.AddComponent<ConfirmationBoxController>();
            GameObject busy = Make("ProgressIndicator");
            busy.AddComponent<UIDocument>();
            busy.AddComponent<ProgressIndicatorController>();
        }

        public static void GameScene()
        {
            GameObject camera = MainCamera(-10f);
            CameraManager cameraManager = camera.AddComponent<CameraManager>();
            GameObject postProcessing = Make("PostProcessing", camera.transform);

            GameObject terrain = Model("Terrain", null);
            terrain.GetComponent<MeshRenderer>().sharedMaterial = new Material("Terrain", "_Control", "_Color");
            MapRenderer map = terrain.AddComponent<MapRenderer>().Set("meshFilter", terrain.GetComponent<MeshFilter>())
                .Set("meshRenderer", terrain.GetComponent<MeshRenderer>()).Set("meshCollider", terrain.AddComponent<MeshCollider>())
                .Set("detailScatter", terrain.AddComponent<TerrainDetailScatter>());
            WorldRenderer world = Make("WorldRenderer").AddComponent<WorldRenderer>()
                .Set("mapRenderer", map).Set("postProcessing", postProcessing);
            cameraManager.Set("cameraTransform", camera.transform).Set("worldRenderer", world);

            Transform prefabs = Make("Prefabs", null, default, false).transform;
            Make("ObjectPool").AddComponent<ObjectPool>()
                .Set("itemPrefab", ItemPrefab(prefabs)).Set("projectilePrefab", ProjectilePrefab(prefabs))
                .Set("vehiclePrefab", TankPrefab(prefabs)).Set("towerPrefab", TowerPrefab(prefabs))
                .Set("hellmetPrefab", HellmetPrefab(prefabs)).Set("hitScanPrefab", HitScanPrefab(prefabs));

            HUD hud = Screen<HUD>("HUD");
            GameSessionController session = Make("GameSession").AddComponent<GameSessionController>()
                .Set("cam", camera.GetComponent<Camera>()).Set("worldRenderer", world).Set("hud", hud)
                .Set("ingameHud", Screen<IngameHud>("IngameHud")).Set("endScreen", Screen<EndScreen>("EndScreen"));
            hud.Set("sessionController", session);
        }

        // The map's backdrop: its theme and a pulsing decoration.
        public static void Backdrop()
        {
            var theme = ScriptableObject.CreateInstance<MapTheme>();
            theme.name = "Prototype";
            theme.Set("terrainMaterial", new Material("Prototype Terrain", "_Control", "_Color"))
                .Set("music", AudioClip.Create("Prototype Music", 96f))
                .Set("overrideAmbient", true).Set("enablePostProcessing", true);
            Make("MapTheme").AddComponent<MapThemeProvider>().Set("theme", theme);

            GameObject beacon = Model("Beacon", null);
            Material glow = beacon.GetComponent<MeshRenderer>().sharedMaterial;
            glow.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(1f, 0.5f, 0.2f));
            Light light = Make("Beacon Light", beacon.transform, Vector3.up * 3f).AddComponent<Light>();
            light.intensity = 2f;
            beacon.AddComponent<MusicPulse>().Set("scaleAmount", 0.1f)
                .Set("glowRenderer", beacon.GetComponent<MeshRenderer>()).Set("pulseLight", light);
        }

        private static T Screen<T>(string name) where T : MonoBehaviour
        {
            GameObject go = Make(name);
            go.AddComponent<UIDocument>();
            return go.AddComponent<T>();
        }

        // A short effect that removes itself (muzzle flash, impact, explosion).
        private static GameObject Effect(string name, Transform prefabs)
        {
            ParticleSystem system = Particles(name, prefabs);
            system.gameObject.AddComponent<ECdestroyMe>().deathtimer = 1.5f;
            return system.gameObject;
        }

        private static PositionSmoother Visual(Transform parent) => Make("Visual", parent).AddComponent<PositionSmoother>();

        private static Item ItemPrefab(Transform prefabs)
        {
            GameObject root = Make("Item", prefabs);
            PositionSmoother visual = Visual(root.transform);
            Item item = root.AddComponent<Item>().Set("visualObject", visual).Set("rotationSpeed", 90f);
            foreach (string mesh in new[] { "grayBox", "medKit", "pistole", "bazooka", "ammo", "granade", "mortar", "rifle", "shotgun", "heart" })
                item.Set(mesh, Model(mesh, visual.transform, false));
            var glowMaterial = new Material("ItemGlow", "_Color", "_Intensity", "_Orientation", "_PulsePhase");
            glowMaterial.SetFloat(Shader.PropertyToID("_Intensity"), 1.5f);
            item.Set("glow", root.AddComponent<ItemGlow>().Set("glowMaterial", glowMaterial));
            return item;
        }

        private static ProjectileScript ProjectilePrefab(Transform prefabs)
        {
            GameObject root = Make("Projectile", prefabs);
            PositionSmoother visual = Visual(root.transform);
            GameObject granade = Model("Granade", visual.transform, false);
            return root.AddComponent<ProjectileScript>().Set("visualObject", visual)
                .Set("granadeRotator", granade.AddComponent<BoxRotator>()).Set("granade", granade)
                .Set("rocket", Model("Rocket", visual.transform, false)).Set("mortar", Model("Mortar", visual.transform, false))
                .Set("explosion", Effect("Explosion", prefabs))
                .Set("trailRoot", Particles("Trail", root.transform).gameObject)
                .Set("trailMortar", Particles("Mortar Trail", root.transform).gameObject)
                .Set("bazookaSound", AudioClip.Create("Bazooka", 0.6f)).Set("explosionSound", AudioClip.Create("Explosion", 1.2f))
                .Set("mortarLaunchSound", AudioClip.Create("Mortar Launch", 0.5f))
                .Set("muzzleFlashPrefab", Effect("Muzzle Flash", prefabs));
        }

        private static DamageFireEffects FireEffects(Transform parent)
        {
            GameObject fire = Make("Damage Fire", parent);
            return fire.AddComponent<DamageFireEffects>().Set("fire", Particles("Fire", fire.transform, false))
                .Set("smoke", Particles("Smoke", fire.transform, false));
        }

        private static void TeamTint(Transform parent)
        {
            GameObject tint = Make("Team Glow", parent);
            tint.AddComponent<ParticleTeamColorTinter>().Set("glow", Particles("Glow", tint.transform));
        }

        private static VehicleScript TankPrefab(Transform prefabs)
        {
            GameObject root = Make("Tank", prefabs);
            PositionSmoother visual = Visual(root.transform);
            GameObject hull = Model("Hull", visual.transform);
            GameObject top = Model("Top", visual.transform);
            TankScript tank = visual.gameObject.AddComponent<TankScript>().Set("top", top)
                .Set("hellmetAttachPoint", Make("Hellmet Attach Point", top.transform, Vector3.up))
                .Set("animator", visual.gameObject.AddComponent<Animator>())
                .Set("leftChainAnimator", Model("Left Chain", visual.transform).AddComponent<Animator>())
                .Set("rightChainAnimator", Model("Right Chain", visual.transform).AddComponent<Animator>());
            TeamTint(visual.transform);
            return root.AddComponent<VehicleScript>().Set("visualObject", tank).Set("visualSmoother", visual)
                .Set("fireEffects", FireEffects(root.transform)).Set("hullShake", hull.AddComponent<LightShake>());
        }

        private static TowerScript TowerPrefab(Transform prefabs)
        {
            GameObject root = Make("Tower", prefabs);
            Model("Model", root.transform);
            TeamTint(root.transform);
            return root.AddComponent<TowerScript>().Set("destroyEffectPrefab", Effect("Tower Debris", prefabs))
                .Set("fireEffects", FireEffects(root.transform));
        }

        private static HellmetAnimator HellmetPrefab(Transform prefabs)
        {
            GameObject root = Make("Hellmet", prefabs);
            Model("Body", root.transform);
            TeamTint(root.transform);
            return root.AddComponent<HellmetAnimator>().Set("animator", root.AddComponent<Animator>()).Set("rootObject", root);
        }

        private static HitScanScript HitScanPrefab(Transform prefabs)
        {
            GameObject root = Model("Tracer", prefabs);
            return root.AddComponent<HitScanScript>().Set("shotSound", AudioClip.Create("Shot", 0.3f))
                .Set("muzzleFlashPrefab", Effect("Shot Flash", prefabs)).Set("impactPrefab", Effect("Impact", prefabs));
        }
    }
}
