// Host example: plays the Unity engine's part (boot, scenes built in code, frame loop, typed input) for the game's scripts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Hellmets.DALVAREX.common.Scripts;
using Hellmets.WelriRia.packs.WebDemoAssets.scripts;
using Hellmets.WelriRia.scripts;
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

namespace Hellmets.Host;

// Loads `--scene NAME` (default: the game), then runs a frame after each command read from standard input.
public static class Program
{
    const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
        // Invariant culture makes `run 0.5` parse the same on every machine and keeps the printed
        // positions using a dot as the decimal separator.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        int index = Array.IndexOf(args, "--scene");
        // The root container comes first, so its injection hook is in place before any scene
        // object wakes; scenes are then registered before the first load looks them up.
        HostScenes.CreateRoot();
        HostScenes.RegisterAll();
        // A trailing `--scene` with no name after it falls back to the game.
        if (index >= 0 && index + 1 < args.Length) SceneManager.LoadScene(args[index + 1]);
        else HostScenes.LoadGame();
        // One frame runs before the first command, so the loaded scene is awake before any input
        // arrives.
        EngineLoop.RunFrame(FrameTime);
        string line;
        while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null && Execute(line.Trim())) EngineLoop.RunFrame(FrameTime);
        if (EngineLoop.QuitRequested) Console.WriteLine("[Host] Application.Quit: the host stops.");
        EngineLoop.Reset();
        return 0;
    }

    static bool Execute(string line)
    {
        int space = line.IndexOf(' ');
        // The first word is the command and the rest, trimmed, is its argument: `type Name=Bob`
        // gives "type" and "Name=Bob".
        string command = space < 0 ? line : line[..space], argument = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (command.ToLowerInvariant())
        {
            case "": break;
            case "press": WithKey(argument, Input.PressKey); break;
            case "hold": WithKey(argument, key => Input.SetKey(key, true)); break;
            case "release": WithKey(argument, key => Input.SetKey(key, false)); break;
            case "click": Click(argument); break;
            case "type": Type(argument); break;
            // A missing or unparsable duration counts as one second.
            case "run": Run(float.TryParse(argument, out float seconds) ? seconds : 1f); break;
            case "ui": PrintUi(); break;
            case "objects": PrintObjects(null, 0); break;
            case "quit": return false;
            default: Console.WriteLine($"[Host] unknown command '{command}' (press, hold, release, click, type, run, ui, objects, quit)"); break;
        }
        return true;
    }

    // Key names as in KeyCode, case-insensitive; digits and "enter" also work (1 = Alpha1).
    static void WithKey(string name, Action<KeyCode> action)
    {
        // "5" becomes "Alpha5" and "enter" becomes "Return"; any other name is passed through
        // unchanged.
        string code = name.Length == 1 && char.IsDigit(name[0]) ? "Alpha" + name : name.Equals("enter", StringComparison.OrdinalIgnoreCase) ? "Return" : name;
        // Plain numbers are refused because Enum.TryParse would accept any numeric string as a
        // KeyCode value.
        if (!int.TryParse(code, out _) && Enum.TryParse(code, true, out KeyCode key) && key != KeyCode.None) action(key); else Console.WriteLine($"[Host] unknown key '{name}'");
    }

    // Frames at 60 fps in real time (for the network); the command's own frame is the last.
    static void Run(float seconds)
    {
        var clock = Stopwatch.StartNew();
        // The total is round(seconds * 60) frames, and this loop runs all but one of them. One
        // second gives 59 here plus the command's own frame. Zero or negative gives none here.
        for (int frame = 1; frame < (int)Math.Round(seconds / FrameTime) && !EngineLoop.QuitRequested; frame++)
        {
            EngineLoop.RunFrame(FrameTime);
            // Each frame waits until frame * 16.7 ms of wall time has passed, so frame 30 waits
            // until 500 ms. A frame that runs late is not slept after, so the loop catches up.
            int wait = (int)(frame * FrameTime * 1000f - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    // The mouse click first (one frame), then the button with that text.
    static void Click(string text)
    {
        // The mouse click gets its own frame even when no text is given.
        Input.ClickMouse(0);
        EngineLoop.RunFrame(FrameTime);
        if (text.Length == 0) return;
        // Matches ignore case and skip disabled buttons. If several match, the first in
        // instance-ID document order wins.
        var button = Visible<Button>().FirstOrDefault(b => b.enabledInHierarchy && string.Equals(b.text, text, StringComparison.OrdinalIgnoreCase));
        if (button != null) button.Click(); else Console.WriteLine($"[Host] no visible, enabled button '{text}'");
    }

    // Fills the focused (else first) visible text field, or with `LABEL=TEXT` the one of that label or name.
    static void Type(string argument)
    {
        var fields = Visible<TextField>().ToList();
        int equals = argument.IndexOf('=');
        // An '=' at the very start is not a label separator, so the whole argument becomes the
        // text.
        string name = equals > 0 ? argument[..equals] : null;
        var field = fields.FirstOrDefault(f => name != null && (f.label == name || f.name == name));
        // When no field has that label or name, the whole argument, '=' included, goes to the
        // focused or first field: `a=b` types "a=b".
        string text = field != null ? argument[(equals + 1)..] : argument;
        field ??= fields.FirstOrDefault(f => f.focusController?.focusedElement == f) ?? fields.FirstOrDefault();
        if (field != null) field.value = text; else Console.WriteLine("[Host] no visible text field");
    }

    /// <summary>
    /// Only the element's own display and visibility are checked. Documents are taken in
    /// instance-ID order.
    /// </summary>
    static IEnumerable<T> Visible<T>(UIDocument document = null) where T : VisualElement =>
        (document != null ? new[] { document } : Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID))
            .SelectMany(d => d.rootVisualElement.Query<T>().ToList()).Where(e => e.resolvedStyle.display == DisplayStyle.Flex && e.visible);

    static void PrintUi()
    {
        foreach (UIDocument document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID))
        {
            // Elements with nothing to show describe as null and are dropped, and a document with
            // no lines is not printed at all.
            var lines = Visible<VisualElement>(document).Select(Describe).Where(text => text != null).ToList();
            if (lines.Count > 0) Console.WriteLine($"[{document.name}]\n  " + string.Join("\n  ", lines));
        }
    }

    static string Describe(VisualElement element)
    {
        string focus = element.focusController?.focusedElement == element ? " (focused)" : "";
        // Button comes before TextElement because a Button is a TextElement and would otherwise
        // print as a bare label.
        return element switch
        {
            Button button => $"[{button.text}]{(button.enabledInHierarchy ? "" : " (disabled)")}{focus}",
            TextElement label => string.IsNullOrEmpty(label.text) ? null : label.text,
            TextField field => $"{field.label ?? field.name}: \"{field.value}\"{focus}",
            _ => null,
        };
    }

    // Active GameObjects from the roots (transform null), indented by hierarchy.
    static void PrintObjects(Transform transform, int depth)
    {
        // Roots are transforms with no parent; FindObjectsByType by default skips inactive
        // objects.
        if (transform == null) { foreach (Transform root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID).Where(t => !t.parent)) PrintObjects(root, 0); return; }
        var go = transform.gameObject;
        // An Animator shows its walk parameters.
        var components = go.GetComponentsInChildren<Component>().Where(c => c.gameObject == go && !(c is Transform))
            .Select(c => c is Animator a ? $"Animator (SpeedX {a.GetFloat("SpeedX"):0.##}, SpeedZ {a.GetFloat("SpeedZ"):0.##})" : c.GetType().Name);
        // These are world position and world Euler angles, not local values.
        Vector3 p = transform.position, r = transform.eulerAngles;
        Console.WriteLine($"{new string(' ', depth * 2)}{go.name} [{string.Join(", ", components)}] pos ({p.x:0.##}, {p.y:0.##}, {p.z:0.##}) rot ({r.x:0.#}, {r.y:0.#}, {r.z:0.#})");
        foreach (Transform child in transform) if (child.gameObject.activeInHierarchy) PrintObjects(child, depth + 1);
    }
}

// The scenes, built in code as scene files hold them.
public static class HostScenes
{
    public static void RegisterAll()
    {
        // Scenes are only registered here; each builder runs when its scene is loaded.
        Action<string, Action> add = SceneManager.RegisterScene;
        add("Boot", Boot);
        add("MainMenu", () => { });
        add("GameScene", GameScene);
        add("Backdrop", Backdrop);
        // Demo scenes (src/DALVAREX, src/WelriRia)
        add("ExplosionShowcase", () => Showcase<ExplosionSwitch>((switcher, shake) => switcher.cameraShake = shake));
        add("OneButtonShowcase", () => Showcase<ExplosionSwitchAndroid>((switcher, shake) => switcher.cameraShake = shake));
        add("Quit", () => Make("Quit").AddComponent<Quit>());
        add("Rotator", () => { MainCamera(-6f); Rotator rotator = Make("Turntable").AddComponent<Rotator>(); rotator.rotationSpeed = 45f; Model("Model", rotator.transform); });
        add("DestroyMe", () => { MainCamera(-6f); Particles("Effect", null).gameObject.AddComponent<ECdestroyMe>().deathtimer = 3f; });
        add("CameraShake", () => { MainCamera(-8f).AddComponent<ECCameraShake>(); Make("Shake Caller").AddComponent<ECCameraShakeCaller>(); });
        // A UI button stands in for the projectile's hit.
        add("ShakeProjectile", () =>
        {
            Animator animator = MainCamera(-8f).AddComponent<Animator>();
            var projectile = Make("Projectile").AddComponent<ECCameraShakeProjectile>();
            projectile.CamerShakeAnimator = animator;
            // The `click` command finds this button by its label, so commands must use this exact
            // text.
            Make("Demo UI").AddComponent<UIDocument>().rootVisualElement.Add(new Button(projectile.ShakeCamera) { text = "Kamera schuetteln" });
        });
    }

    // Sets a serialized field (private ones too), as a scene file does.
    static T Set<T>(this T target, string field, object value) where T : Object
    {
        // Type.GetField does not return private fields declared on base classes, so each base type
        // is searched in turn. The first match from the most derived type wins.
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) { info.SetValue(target, value); return target; }
        }
        // A misspelled field name fails here, while the scene is being built.
        throw new MissingFieldException(target.GetType().Name, field);
    }

    static GameObject Make(string name, Transform parent = null, Vector3 localPosition = default, bool active = true)
    {
        var go = new GameObject(name);
        // Parenting keeps local values, so localPosition below is relative to the parent.
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.SetActive(active);
        return go;
    }

    static GameObject MainCamera(float z, float y = 2f) { GameObject camera = Make("Main Camera", null, new Vector3(0f, y, z)); camera.AddComponent<Camera>(); return camera; }

    static GameObject Model(string name, Transform parent, bool active = true)
    {
        GameObject go = Make(name, parent, default, active);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(name, "_Color", "_BaseColor");
        return go;
    }

    static ParticleSystem Particles(string name, Transform parent, bool active = true)
    {
        var system = Make(name, parent, default, active).AddComponent<ParticleSystem>();
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.yellow, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        var colors = system.colorOverLifetime;
        (colors.enabled, colors.color) = (true, gradient);
        return system;
    }

    // A shaking camera (held at x = y = 0, as CameraShake sets x and y to the offset) and a switch over four explosions; Escape quits.
    static void Showcase<T>(Action<T, CameraShake> wire) where T : MonoBehaviour
    {
        var shake = MainCamera(-10f, 0f).AddComponent<CameraShake>();
        GameObject explosions = Make("Explosions");
        wire(explosions.AddComponent<T>(), shake);
        for (int i = 1; i <= 4; i++) Particles("Explosion " + i, explosions.transform);
        Make("Quit").AddComponent<Quit>();
    }

    // Root container from RootInstaller; new hierarchies are injected before they wake.
    public static Container CreateRoot()
    {
        // Reset comes first so that a previous run's hook and objects do not carry over. The
        // installer object is created before the hook is set, so the hook never receives it.
        EngineLoop.Reset();
        var builder = new ContainerBuilder();
        Make("RootInstaller").AddComponent<RootInstaller>().InstallBindings(builder);
        var container = builder.Build();
        // From here on, every new hierarchy gets its fields from this container before Awake.
        EngineLoop.BeforeAwake = go => GameObjectInjector.InjectRecursive(go, container);
        return container;
    }

    // The game: Boot, then GameScene and the map's backdrop additively.
    public static void LoadGame()
    {
        SceneManager.LoadScene("Boot");
        // GameScene loads singly, so Boot's objects survive only through DontDestroyOnLoad.
        // Backdrop is then added on top.
        SceneManager.LoadScene("GameScene");
        SceneManager.LoadScene("Backdrop", LoadSceneMode.Additive);
    }

    static void Boot()
    {
        // Boot's objects live across the scenes that follow; the game scene is the active one.
        foreach (Object bootObject in new Object[] { Make("SteamManager").AddComponent<SteamManager>(), Make("MatchData").AddComponent<MatchData>(),
            Make("AudioPlayer").AddComponent<AudioPlayer>(), Screen<ConfirmationBoxController>("ConfirmationBox"), Screen<ProgressIndicatorController>("ProgressIndicator") })
            Object.DontDestroyOnLoad(bootObject);
    }

    static void GameScene()
    {
        GameObject camera = MainCamera(-10f);
        var cameraManager = camera.AddComponent<CameraManager>();
        GameObject postProcessing = Make("PostProcessing", camera.transform);
        // The Prefabs root is inactive, so the templates under it never run as live objects.
        Transform prefabs = Make("Prefabs", null, default, false).transform;
        GameObject terrain = Model("Terrain", null);
        var terrainRenderer = terrain.GetComponent<MeshRenderer>();
        // This replaces the material that Model gave the terrain.
        terrainRenderer.sharedMaterial = new Material("Terrain", "_Control", "_Color");
        // One detail layer: grass (a blank placeholder model) on earth.
        var grass = new TerrainDetailScatter.DetailLayer { prefab = Model("Grass", prefabs), channel = 3 };
        var map = terrain.AddComponent<MapRenderer>().Set("meshFilter", terrain.GetComponent<MeshFilter>()).Set("meshRenderer", terrainRenderer)
            .Set("meshCollider", terrain.AddComponent<MeshCollider>()).Set("detailScatter", terrain.AddComponent<TerrainDetailScatter>().Set("layers", new[] { grass }));
        var world = Make("WorldRenderer").AddComponent<WorldRenderer>().Set("mapRenderer", map).Set("postProcessing", postProcessing);
        cameraManager.Set("cameraTransform", camera.transform).Set("worldRenderer", world);
        Make("ObjectPool").AddComponent<ObjectPool>().Set("itemPrefab", ItemPrefab(prefabs)).Set("projectilePrefab", ProjectilePrefab(prefabs))
            .Set("vehiclePrefab", TankPrefab(prefabs)).Set("towerPrefab", TowerPrefab(prefabs))
            .Set("hellmetPrefab", HellmetPrefab(prefabs)).Set("hitScanPrefab", HitScanPrefab(prefabs));
        HUD hud = Screen<HUD>("HUD");
        var session = Make("GameSession").AddComponent<GameSessionController>()
            .Set("cam", camera.GetComponent<Camera>()).Set("worldRenderer", world).Set("hud", hud)
            .Set("ingameHud", Screen<IngameHud>("IngameHud")).Set("endScreen", Screen<EndScreen>("EndScreen"));
        // The HUD and the session refer to each other, so the HUD's field is set once the session
        // exists.
        hud.Set("sessionController", session);
    }

    // The map's backdrop: its theme and a pulsing decoration.
    static void Backdrop()
    {
        var theme = ScriptableObject.CreateInstance<MapTheme>();
        theme.name = "Prototype";
        theme.Set("terrainMaterial", new Material("Prototype Terrain", "_Control", "_Color")).Set("music", AudioClip.Create("Prototype Music", 96f))
            .Set("overrideAmbient", true).Set("enablePostProcessing", true);
        Make("MapTheme").AddComponent<MapThemeProvider>().Set("theme", theme);
        GameObject beacon = Model("Beacon", null);
        var glow = beacon.GetComponent<MeshRenderer>();
        glow.sharedMaterial.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(1f, 0.5f, 0.2f));
        var light = Make("Beacon Light", beacon.transform, Vector3.up * 3f).AddComponent<Light>();
        light.intensity = 2f;
        beacon.AddComponent<MusicPulse>().Set("scaleAmount", 0.1f).Set("glowRenderer", glow).Set("pulseLight", light);
    }

    /// <summary>
    /// The UIDocument is added before the controller, so it is already there when the controller
    /// wakes.
    /// </summary>
    static T Screen<T>(string name) where T : MonoBehaviour { GameObject go = Make(name); go.AddComponent<UIDocument>(); return go.AddComponent<T>(); }

    // A short effect that removes itself.
    static GameObject Effect(string name, Transform prefabs) { GameObject go = Particles(name, prefabs).gameObject; go.AddComponent<ECdestroyMe>().deathtimer = 1.5f; return go; }

    static PositionSmoother Visual(Transform parent) => Make("Visual", parent).AddComponent<PositionSmoother>();

    static Item ItemPrefab(Transform prefabs)
    {
        GameObject root = Make("Item", prefabs);
        PositionSmoother visual = Visual(root.transform);
        var item = root.AddComponent<Item>().Set("visualObject", visual).Set("rotationSpeed", 90f);
        // One hidden model per item kind; each model's name is also the Item field it fills, so a
        // kind without a matching field throws.
        foreach (string mesh in new[] { "grayBox", "medKit", "pistole", "bazooka", "ammo", "granade", "mortar", "rifle", "shotgun", "heart" })
            item.Set(mesh, Model(mesh, visual.transform, false));
        var glowMaterial = new Material("ItemGlow", "_Color", "_Intensity", "_Orientation", "_PulsePhase");
        glowMaterial.SetFloat(Shader.PropertyToID("_Intensity"), 1.5f);
        return item.Set("glow", root.AddComponent<ItemGlow>().Set("glowMaterial", glowMaterial));
    }

    static ProjectileScript ProjectilePrefab(Transform prefabs)
    {
        GameObject root = Make("Projectile", prefabs);
        PositionSmoother visual = Visual(root.transform);
        GameObject granade = Model("Granade", visual.transform, false);
        return root.AddComponent<ProjectileScript>().Set("visualObject", visual)
            .Set("granadeRotator", granade.AddComponent<BoxRotator>()).Set("granade", granade)
            .Set("rocket", Model("Rocket", visual.transform, false)).Set("mortar", Model("Mortar", visual.transform, false))
            .Set("explosion", Effect("Explosion", prefabs))
            .Set("trailRoot", Particles("Trail", root.transform).gameObject).Set("trailMortar", Particles("Mortar Trail", root.transform).gameObject)
            .Set("bazookaSound", AudioClip.Create("Bazooka", 0.6f)).Set("explosionSound", AudioClip.Create("Explosion", 1.2f))
            .Set("mortarLaunchSound", AudioClip.Create("Mortar Launch", 0.5f)).Set("muzzleFlashPrefab", Effect("Muzzle Flash", prefabs));
    }

    static DamageFireEffects FireEffects(Transform parent)
    {
        Transform fire = Make("Damage Fire", parent).transform;
        return fire.gameObject.AddComponent<DamageFireEffects>().Set("fire", Particles("Fire", fire, false)).Set("smoke", Particles("Smoke", fire, false));
    }

    static void TeamTint(Transform parent) { Transform tint = Make("Team Glow", parent).transform; tint.gameObject.AddComponent<ParticleTeamColorTinter>().Set("glow", Particles("Glow", tint)); }

    static VehicleScript TankPrefab(Transform prefabs)
    {
        GameObject root = Make("Tank", prefabs);
        PositionSmoother visual = Visual(root.transform);
        GameObject hull = Model("Hull", visual.transform), top = Model("Top", visual.transform);
        // TankScript sits on the visual child while VehicleScript sits on the root.
        var tank = visual.gameObject.AddComponent<TankScript>().Set("top", top)
            .Set("hellmetAttachPoint", Make("Hellmet Attach Point", top.transform, Vector3.up))
            .Set("animator", visual.gameObject.AddComponent<Animator>())
            .Set("leftChainAnimator", Model("Left Chain", visual.transform).AddComponent<Animator>())
            .Set("rightChainAnimator", Model("Right Chain", visual.transform).AddComponent<Animator>());
        TeamTint(visual.transform);
        return root.AddComponent<VehicleScript>().Set("visualObject", tank).Set("visualSmoother", visual)
            .Set("fireEffects", FireEffects(root.transform)).Set("hullShake", hull.AddComponent<LightShake>());
    }

    static TowerScript TowerPrefab(Transform prefabs)
    {
        GameObject root = Make("Tower", prefabs);
        Model("Model", root.transform);
        TeamTint(root.transform);
        return root.AddComponent<TowerScript>().Set("destroyEffectPrefab", Effect("Tower Debris", prefabs)).Set("fireEffects", FireEffects(root.transform));
    }

    static HellmetAnimator HellmetPrefab(Transform prefabs)
    {
        GameObject root = Make("Hellmet", prefabs);
        Model("Body", root.transform);
        TeamTint(root.transform);
        return root.AddComponent<HellmetAnimator>().Set("animator", root.AddComponent<Animator>()).Set("rootObject", root);
    }

    static HitScanScript HitScanPrefab(Transform prefabs) => Model("Tracer", prefabs).AddComponent<HitScanScript>().Set("shotSound", AudioClip.Create("Shot", 0.3f))
        .Set("muzzleFlashPrefab", Effect("Shot Flash", prefabs)).Set("impactPrefab", Effect("Impact", prefabs));
}
