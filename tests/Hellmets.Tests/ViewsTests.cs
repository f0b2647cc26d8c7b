using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Hellmets.Game;
using Hellmets.Game.Gameplay;
using Hellmets.Game.Gameplay.Hellmet;
using Hellmets.Game.Utils;
using Hellmets.Services.Implementations;
using Hellmets.Services.Interfaces;
using Reflex.Core;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;
using NVector3 = System.Numerics.Vector3;
using Object = UnityEngine.Object;

namespace Hellmets.Tests;

public class ViewsTests
{
    private readonly AudioManager _audio = new AudioManager();
    private WorldRenderer _renderer;
    private MapRenderer _map;
    private GameObject _postProcessing;
    private World _world;

    public ViewsTests()
    {
        EngineLoop.Reset();
        Container container = new ContainerBuilder().RegisterValue(_audio, new[] { typeof(IAudioManager) }).Build();
        EngineLoop.BeforeAwake = root => GameObjectInjector.InjectRecursive(root, container);
    }

    [Fact]
    public void Terrain_MeshSplatmapCutoutsThemeAndScatter()
    {
        var heights = new byte[33, 33];
        var random = new System.Random(7);
        for (int z = 0; z < 33; z++)
        for (int x = 0; x < 33; x++)
            heights[x, z] = (byte)(x >= 30 ? 40 : x >= 12 && x <= 15 && z >= 24 && z <= 27 ? random.Next(40) : 0);
        TerrainDetailScatter scatter = null;
        Scene("Terrain", () => _map = Terrain(out scatter, Go("Grass", null, false)));
        var filter = _map.GetComponent<MeshFilter>();
        var collider = _map.GetComponent<MeshCollider>();
        var renderer = _map.GetComponent<MeshRenderer>();

        _map.DrawMap(OneBase(heights));
        Mesh mesh = filter.sharedMesh;
        Assert.Same(mesh, collider.sharedMesh);
        Assert.Equal(32 * 32 * 6, mesh.triangles.Length);
        Assert.Equal(5f, mesh.vertices[3 * 33 + 31].y);
        for (int i = 0; i < 40; i++)
        {
            float x = 11f + (float)random.NextDouble() * 6f, z = 23f + (float)random.NextDouble() * 6f;
            Assert.Equal(MeshHeight(mesh, x, z), MapRenderer.SampleMeshHeight(heights, x, z), 3);
        }

        // Iron at the base (8,8), earth in the centre, dirt on the cliff, stone on flat ground.
        Texture2D splat = Splatmap(renderer);
        Assert.True(splat.GetPixel(32, 32).b > 0.9f);
        Assert.True(splat.GetPixel(64, 64).a > 0.9f);
        Assert.True(splat.GetPixel(118, 16).g > 0.3f);
        Assert.True(splat.GetPixel(8, 120).g < 0.1f && splat.GetPixel(8, 120).r > 0.9f);

        // A new height map only moves the vertices of the same mesh.
        int[] triangles = mesh.triangles;
        heights = (byte[,])heights.Clone();
        heights[31, 3] = 80;
        _map.DrawMap(OneBase(heights));
        Assert.Same(mesh, filter.sharedMesh);
        Assert.Equal(10f, mesh.vertices[3 * 33 + 31].y);
        Assert.Equal(triangles, mesh.triangles);

        // The burrow's four quads are left out of the visible mesh and of the scatter.
        _map.ApplyCutouts(new[] { new Rect(4f, 4f, 2f, 2f) });
        EngineLoop.RunFrame();
        Assert.Equal((32 * 32 - 4) * 6, filter.sharedMesh.triangles.Length);
        Assert.Equal(32 * 32 * 6, collider.sharedMesh.triangles.Length);
        Transform[] grass = scatter.transform.Cast<Transform>().ToArray();
        Assert.NotEmpty(grass);
        Assert.All(grass, g => Assert.True((new Vector2(g.position.x, g.position.z) - new Vector2(8f, 8f)).magnitude < 10f));
        Assert.DoesNotContain(grass, g => g.position.x >= 4f && g.position.x < 6f && g.position.z >= 4f && g.position.z < 6f);

        // A theme swaps the material, repaints without the centre ring and scatters nothing.
        var lava = new Material("Lava", "_Control");
        _map.ApplyTheme(Theme(lava, null, new SplatmapSettings { centerRadius = 0f }, new TerrainDetailScatter.DetailLayer[0]));
        EngineLoop.RunFrame();
        Assert.Same(lava, renderer.sharedMaterial);
        Assert.NotSame(splat, Splatmap(renderer));
        Assert.True(Splatmap(renderer).GetPixel(64, 64).a < 0.05f);
        Assert.Equal(0, scatter.transform.childCount);
    }

    [Fact]
    public void WorldRenderer_Init_DrawsThemedMap_PulsesWithMusic_AndUnloads()
    {
        var lava = new Material("Lava", "_Control");
        int emission = Shader.PropertyToID("_EmissionColor");
        var neon = new Material("Neon");
        neon.SetColor(emission, new Color(1f, 0.5f, 0f));
        MusicPulse pulse = null;
        MeshRenderer glow = null, badGlow = null;
        Light light = null;
        StartMatch(Theme(lava, AudioClip.Create("song", 10f), null, null), () =>
        {
            glow = Add<MeshRenderer>("Neon");
            badGlow = Add<MeshRenderer>("BadNeon");
            glow.sharedMaterials = badGlow.sharedMaterials = new[] { neon };
            light = Add<Light>("Lamp");
            light.intensity = 2f;
            pulse = Wire(Add<MusicPulse>("Pulse"), "scaleAmount", 0.5f, "glowRenderer", glow, "pulseLight", light);
            Wire(Add<MusicPulse>("BadPulse"), "glowRenderer", badGlow, "glowMaterialIndex", 3);
        });

        Assert.Same(lava, _map.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.True(_postProcessing.activeSelf);
        Assert.Equal(new Color(0.9f, 0.6f, 0.48f), RenderSettings.ambientSkyColor);
        Assert.True(_map.GetComponent<MeshFilter>().sharedMesh.triangles.Length < 47 * 47 * 6);
        Vector3 house = _renderer.BaseHouse(2).position;
        Near(new Vector3(42f, house.y, 42f), house);
        Assert.True(_audio.MusicIsPlaying);

        EngineLoop.RunSeconds(0.3f);
        float time = _audio.MusicTime;
        EngineLoop.RunFrame();
        float beat = Mathf.Exp(-(time % 0.5f) * 6f);
        Assert.Equal(1f + 0.5f * beat, pulse.transform.localScale.x, 3);
        Assert.Equal(2f * Mathf.Lerp(1f, 1.5f, beat), light.intensity, 3);
        Assert.Equal(0.5f * Mathf.Lerp(1f, 2f, beat), Block(glow, 0).GetColor(emission).g, 3);
        Assert.True(Block(badGlow, 3).isEmpty);

        _renderer.UnloadMapVisuals();
        Assert.False(_audio.MusicIsPlaying);
        Assert.False(_map.gameObject.activeSelf);
        Assert.Empty(All<Item>());
        Assert.Empty(All<HellmetAnimator>());
    }

    [Fact]
    public void ItemAndTowerViews_GlowTintFlashBurnAndCrumble()
    {
        StartMatch();
        EngineLoop.RunFrame();
        Assert.Equal(4, All<Item>().Length);
        Item ammo = ViewAt<Item>(24f, 16f);
        Assert.True(Find(ammo, "Visual/ammo").gameObject.activeSelf);
        var glow = Find(ammo, "ItemGlow").GetComponent<MeshRenderer>();
        Assert.True(glow.enabled);
        Assert.Equal(new Color(1f, 0.75f, 0.2f), Block(glow).GetColor(Shader.PropertyToID("_Color")));

        _world.DespawnItem(_world._items[0]._id);
        _renderer.ApplyWorld(_world);
        Assert.False(ammo.gameObject.activeSelf || glow.enabled || Find(ammo, "Visual/ammo").gameObject.activeSelf);

        // Base 1's tower: red material, aura keys tinted red by their luminance (white, mid grey).
        TowerState tower = _world._towers[0];
        TowerScript view = ViewAt<TowerScript>(tower._position.X, tower._position.Z);
        Assert.Equal(Color.red, Find(view, "Body").GetComponent<Renderer>().material.color);
        GradientColorKey[] keys = view.GetComponentInChildren<ParticleSystem>().colorOverLifetime.color.gradient.colorKeys;
        Assert.Equal(1f, keys[0].color.r, 3);
        Assert.Equal(0.5f, keys[1].color.r, 3);
        Assert.Equal(0f, keys[1].color.g, 3);

        tower._health = 30;
        _world._towers[0] = tower;
        _renderer.ApplyWorld(_world);
        EngineLoop.RunFrame();
        Assert.True(Flash(Find(view, "Body")) > 1f);
        Assert.True(Find(view, "Fire/Flames").gameObject.activeSelf);

        _world.DespawnTower(tower._id);
        _renderer.ApplyWorld(_world);
        Assert.False(view.gameObject.activeSelf);
        Near(tower._position.FromVec3(), Named("Rubble(Clone)").Single().transform.position);
    }

    [Fact]
    public void VehicleAndHellmetViews_DriveTankSeatAndAnimator()
    {
        StartMatch();
        HellmetState hellmet = _world._hellmets[0];
        Assert.True(_renderer.TryGetHellmetView(hellmet._id, out Transform hellmetView));
        Animator animator = hellmetView.GetComponent<Animator>();
        hellmet._velocity = new NVector3(0f, 0f, 4.25f);
        Apply(hellmet);
        EngineLoop.RunSeconds(1f);
        Assert.Equal(0.5f, animator.GetFloat("SpeedZ"), 2);
        hellmet._velocity = NVector3.Zero;
        Apply(hellmet);
        Assert.Equal(0f, animator.GetFloat("SpeedZ"));
        _world._meleeHitEvents.Add(hellmet._id);
        _renderer.ExecuteOwnEvents(_world, 1);
        Assert.True(animator.GetTrigger("Punch"));

        // Driving: hull to +x, turret at 30, turning left in place; the hellmet sits still in the seat.
        VehicleState vehicle = _world._vehicles[0];
        vehicle._rotationBottom = 90f;
        vehicle._rotationTop = new System.Numerics.Vector2(30f, 0f);
        vehicle._throttle = 0.2f;
        vehicle._steering = -0.5f;
        vehicle._driverId = hellmet._id;
        _world._vehicles[0] = vehicle;
        hellmet._vehicleId = vehicle._id;
        hellmet._velocity = new NVector3(8f, 0f, 0f);
        Apply(hellmet);
        EngineLoop.RunSeconds(0.5f);
        VehicleScript tank = ViewAt<VehicleScript>(vehicle._position.X, vehicle._position.Z);
        Near(Vector3.right, tank.transform.forward);
        Assert.Equal(30f, tank.VisualObject.Top.transform.localEulerAngles.z, 1);
        Assert.Same(tank.VisualObject.HellmetAttachPoint.transform, hellmetView.parent);
        Assert.Equal(0f, animator.GetFloat("SpeedX"));
        Animator body = tank.VisualObject.GetComponent<Animator>();
        Assert.Equal(-1f, body.GetFloat("SpeedLeft"));
        Assert.Equal(1f, body.GetFloat("SpeedRight"));
        _world._vehicleFireEvents.Add(vehicle._id);
        _renderer.ExecuteOwnEvents(_world, 1);
        Assert.True(body.GetBool("Fire"));

        // Down to a third: flash, fire and hull shake; repaired: fire and shake stop.
        Transform flames = Find(tank, "Fire/Flames"), shake = Find(tank, "Visual/Shake");
        vehicle._health = 100;
        Apply(hellmet, vehicle);
        Assert.True(Flash(Find(tank, "Visual/Hull")) > 1f);
        Assert.True(flames.gameObject.activeSelf);
        Assert.NotEqual(Vector3.zero, shake.localPosition);
        vehicle._health = 300;
        Apply(hellmet, vehicle);
        Assert.False(flames.gameObject.activeSelf);
        Assert.Equal(Vector3.zero, shake.localPosition);

        // A despawned tank leaves its driver standing on the ground.
        _world._vehicles.Clear();
        hellmet._vehicleId = 0;
        Apply(hellmet);
        Assert.Null(hellmetView.parent);
        Assert.True(hellmetView.gameObject.activeInHierarchy);
        Near(hellmet._position.FromVec3(), hellmetView.position);
    }

    [Fact]
    public void ProjectileAndHitScanViews_LaunchExplodeAndTrace()
    {
        StartMatch();
        var crate = Add<Rigidbody>("Crate");
        crate.gameObject.AddComponent<MeshCollider>();
        crate.transform.position = new Vector3(11f, 2f, 10f);
        var origin = new Vector3(10f, 2f, 10f);
        _world.SpawnProjectile(200, new NVector3(10f, 2f, 10f), new NVector3(0f, 0f, 5f), ProjectileType.Bazooka, new PredictionId { _tick = 1 }, 1, false, false);
        _renderer.ApplyWorld(_world);
        ProjectileScript rocket = All<ProjectileScript>().Single();
        Assert.True(Find(rocket, "Visual/rocket").gameObject.activeSelf);
        Near(Vector3.forward, rocket.transform.forward);
        Assert.Single(Named("MuzzleFlash(Clone)"));
        Near(origin, Sources().Single(s => s.clip.name == "bazooka").transform.position);

        _world.DespawnProjectile(200);
        _renderer.ApplyWorld(_world);
        Assert.False(rocket.gameObject.activeSelf);
        Near(origin, Named("Explosion(Clone)").Single().transform.position);
        Assert.Single(Sources(), s => s.clip.name == "boom");
        Assert.True(crate.linearVelocity.x > 0f && crate.linearVelocity.y > 0f, crate.linearVelocity.ToString());
        Assert.False(Named("Trail").Single().GetComponent<ParticleSystem>().isPlaying);
        Assert.NotNull(Find(rocket, "Trail"));

        // A bot's tracer plays with its tick's world, the local player's with ExecuteOwnEvents, each once.
        _world._tick = 5;
        _world._hitScanEvents.Add(Shot(2, true, false));
        _renderer.ApplyWorld(_world);
        Assert.Single(All<HitScanScript>());
        _world._hitScanEvents.Add(Shot(1, true, true));
        _world._hitScanEvents.Add(Shot(1, false, true));
        _renderer.ExecuteOwnEvents(_world, 1);
        _renderer.ApplyWorld(_world);
        Assert.Equal(3, All<HitScanScript>().Length);
        Assert.Equal(2, Sources().Count(s => s.clip.name == "shot"));
        Assert.Equal(2, Named("Impact(Clone)").Count());
        EngineLoop.RunSeconds(0.07f);
        Assert.Contains(All<HitScanScript>(), h => Vector3.Distance(h.transform.position, new Vector3(15f, 1f, 10f)) < 1e-3f);
        EngineLoop.RunSeconds(0.1f);
        Assert.Empty(All<HitScanScript>());
    }

    [Fact]
    public void AudioManager_WithAudioPlayer_PlaysEffectsMusicAndMixesVolumes()
    {
        var hit = AudioClip.Create("hit", 0.5f);
        Assert.Throws<NullReferenceException>(() => _audio.PlaySFX(hit, Vector3.zero));
        Assert.Throws<NullReferenceException>(() => _audio.PlayMusic(hit));
        Assert.Throws<NullReferenceException>(() => _audio.SetMasterVolume(1f));
        Assert.Equal(0f, _audio.MusicTime);
        Assert.False(_audio.MusicIsPlaying);

        Scene("Boot", () => Add<AudioPlayer>("Audio"));
        _audio.SetMasterVolume(0.5f);
        _audio.SetMusicVolume(0.5f);
        _audio.SetSoundsVolume(0.4f);
        _audio.PlaySFX(hit, new Vector3(1f, 2f, 3f), 0.5f);
        _audio.PlaySFX((AudioResource)hit, Vector3.zero);
        AudioSource[] effects = Sources().Where(s => s.clip == hit && s.isPlaying).ToArray();
        Assert.Equal(2, effects.Length);
        Assert.Contains(effects, s => s.transform.position == new Vector3(1f, 2f, 3f) && Mathf.Abs(s.volume - 0.1f) < 1e-4f);
        Assert.Contains(effects, s => Mathf.Abs(s.volume - 0.2f) < 1e-4f);
        EngineLoop.RunSeconds(0.6f);
        Assert.DoesNotContain(Sources(), s => s.clip == hit);

        var song = AudioClip.Create("song", 2f);
        _audio.PlayMusic(song);
        EngineLoop.RunSeconds(0.5f);
        Assert.True(_audio.MusicIsPlaying);
        Assert.Equal(0.5f, _audio.MusicTime, 1);
        Assert.Equal(0.25f, Sources().Single(s => s.clip == song).volume, 4);
        EngineLoop.RunSeconds(2f);
        Assert.True(_audio.MusicIsPlaying);
        Assert.Equal(0.5f, _audio.MusicTime, 1);
        _audio.StopMusic();
        Assert.False(_audio.MusicIsPlaying);
    }

    [Fact]
    public void MatchData_KeepsOneInstance_AndAlliesOnlyBySharedTeam()
    {
        MatchData first = null, second = null;
        Scene("Boot", () => (first, second) = (Add<MatchData>("First"), Add<MatchData>("Second")));
        EngineLoop.RunFrame();
        Assert.Same(first, MatchData.Instance);
        Assert.False(second);
        first.PlayerData = new byte[] { 1, 1, 2, 0, 0 }.Select((team, i) => new PlayerData { Id = i + 1, Team = team }).ToList();
        Assert.True(first.IsAlly(1, 2));
        Assert.False(first.IsAlly(1, 3));
        Assert.False(first.IsAlly(4, 5));
        Assert.True(first.IsAlly(4, 4));
        Assert.False(first.IsAlly(1, 6));
        first.PlayerData = null;
        Assert.False(first.IsAlly(1, 2));
    }

    /// <summary>The GameScene's parts and a two-base match, started as GameSessionController.Init does.</summary>
    private void StartMatch(MapTheme theme = null, Action backdrop = null)
    {
        Scene("GameScene", () =>
        {
            Add<MatchData>("MatchData");
            Add<AudioPlayer>("Audio");
            _map = Terrain(out _, null);
            Wire(Add<ObjectPool>("Pool"), "itemPrefab", ItemPrefab(), "projectilePrefab", ProjectilePrefab(), "vehiclePrefab", VehiclePrefab(),
                "towerPrefab", TowerPrefab(), "hellmetPrefab", HellmetPrefab(), "hitScanPrefab", Wire(Go("HitScan", null, false).AddComponent<HitScanScript>(),
                    "shotSound", AudioClip.Create("shot", 0.2f), "impactPrefab", Go("Impact")));
            _postProcessing = Go("PostProcessing", null, false);
            _renderer = Wire(Add<WorldRenderer>("World"), "mapRenderer", _map, "postProcessing", _postProcessing);
            if (theme) Wire(Add<MapThemeProvider>("Backdrop"), "theme", theme);
            backdrop?.Invoke();
        });
        _world = WorldFactory.Build(null, 2, 2, WeaponSetId.Standard, 0, null, true, null);
        MatchData.Instance.LocalBaseId = 1;
        _renderer.Init(_world, "Prototype");
        _renderer.ApplyWorld(_world);
    }

    private void Apply(HellmetState hellmet, VehicleState? vehicle = null)
    {
        _world._hellmets[0] = hellmet;
        if (vehicle.HasValue) _world._vehicles[0] = vehicle.Value;
        _renderer.ApplyWorld(_world);
        if (vehicle.HasValue) EngineLoop.RunFrame();
    }

    private static MapRenderer Terrain(out TerrainDetailScatter scatter, GameObject grass)
    {
        GameObject terrain = Go("Terrain");
        var renderer = terrain.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material("Splat", "_Control");
        scatter = Add<TerrainDetailScatter>("Details", terrain.transform);
        Wire(scatter, "layers", grass ? new[] { new TerrainDetailScatter.DetailLayer { prefab = grass, channel = 2, density = 1f } } : new TerrainDetailScatter.DetailLayer[0]);
        return Wire(terrain.AddComponent<MapRenderer>(), "meshRenderer", renderer, "meshFilter", terrain.AddComponent<MeshFilter>(),
            "meshCollider", terrain.AddComponent<MeshCollider>(), "detailScatter", scatter);
    }

    private static MapTheme Theme(Material material, AudioClip music, SplatmapSettings splatmap, TerrainDetailScatter.DetailLayer[] layers) =>
        Wire(ScriptableObject.CreateInstance<MapTheme>(), "terrainMaterial", material, "music", music, "overrideAmbient", true, "enablePostProcessing", true,
            "overrideSplatmap", splatmap != null, "splatmap", splatmap ?? new SplatmapSettings(), "overrideDetailLayers", layers != null, "detailLayers", layers);

    private static Item ItemPrefab()
    {
        GameObject root = Go("Item", null, false);
        var visual = Add<PositionSmoother>("Visual", root.transform);
        var glow = new Material("Glow");
        glow.SetFloat(Shader.PropertyToID("_Intensity"), 1.5f);
        Item item = Wire(root.AddComponent<Item>(), "visualObject", visual, "glow", Wire(root.AddComponent<ItemGlow>(), "glowMaterial", glow));
        foreach (string mesh in new[] { "grayBox", "medKit", "pistole", "bazooka", "ammo", "granade", "mortar", "rifle", "shotgun", "heart" })
            Wire(item, mesh, Go(mesh, visual.transform, false));
        return item;
    }

    private static ProjectileScript ProjectilePrefab()
    {
        GameObject root = Go("Projectile", null, false);
        var visual = Add<PositionSmoother>("Visual", root.transform);
        GameObject granade = Go("granade", visual.transform, false);
        return Wire(root.AddComponent<ProjectileScript>(), "visualObject", visual, "granadeRotator", granade.AddComponent<BoxRotator>(),
            "rocket", Go("rocket", visual.transform, false), "granade", granade, "mortar", Go("mortar", visual.transform, false),
            "explosion", Go("Explosion"), "trailRoot", Add<ParticleSystem>("Trail", root.transform).gameObject,
            "muzzleFlashPrefab", Go("MuzzleFlash"), "bazookaSound", AudioClip.Create("bazooka", 1f), "explosionSound", AudioClip.Create("boom", 1f));
    }

    private static VehicleScript VehiclePrefab()
    {
        GameObject root = Go("Vehicle", null, false), visual = Go("Visual", root.transform), top = Go("Top", visual.transform);
        TankScript tank = Wire(visual.AddComponent<TankScript>(), "top", top, "hellmetAttachPoint", Go("Seat", top.transform), "animator", visual.AddComponent<Animator>(),
            "leftChainAnimator", Add<Animator>("ChainL", visual.transform), "rightChainAnimator", Add<Animator>("ChainR", visual.transform));
        Add<MeshRenderer>("Hull", visual.transform);
        return Wire(root.AddComponent<VehicleScript>(), "visualObject", tank, "visualSmoother", visual.AddComponent<PositionSmoother>(),
            "fireEffects", FireEffects(root.transform), "hullShake", Add<LightShake>("Shake", visual.transform));
    }

    private static TowerScript TowerPrefab()
    {
        GameObject root = Go("Tower", null, false);
        Add<MeshRenderer>("Body", root.transform).sharedMaterial = new Material("Stone");
        Aura(root.transform, new Color(0.5f, 0.5f, 0.5f));
        return Wire(root.AddComponent<TowerScript>(), "destroyEffectPrefab", Go("Rubble"), "fireEffects", FireEffects(root.transform));
    }

    private static HellmetAnimator HellmetPrefab()
    {
        GameObject root = Go("Hellmet", null, false);
        Aura(root.transform, Color.white);
        return Wire(root.AddComponent<HellmetAnimator>(), "animator", root.AddComponent<Animator>(), "rootObject", root);
    }

    /// <summary>A team-tinted effect whose glow fades from white to the given colour.</summary>
    private static void Aura(Transform parent, Color end)
    {
        var tinter = Add<ParticleTeamColorTinter>("Aura", parent);
        var glow = Add<ParticleSystem>("Glow", tinter.transform);
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
        var module = glow.colorOverLifetime;
        module.color = gradient;
        Wire(tinter, "glow", glow);
    }

    private static DamageFireEffects FireEffects(Transform parent)
    {
        var effects = Add<DamageFireEffects>("Fire", parent);
        return Wire(effects, "fire", Add<ParticleSystem>("Flames", effects.transform));
    }

    private static HitScanEvent Shot(byte playerId, bool primary, bool surface) => new HitScanEvent
    {
        _origin = new NVector3(10f, 1f, 10f), _direction = NVector3.UnitX, _length = 5.5f, _isSurfaceHit = surface, _playerId = playerId, _isPrimary = primary,
    };

    private static World OneBase(byte[,] heights) => new World
    {
        _visualHeightMap = heights,
        _bases = new[] { new BaseState { _id = 1, _constructionSurface = new ShortVector2(8, 8), _baseHousePosition = new ShortVector2(5, 5), _hellmetIds = new byte[4] } },
    };

    private static MaterialPropertyBlock Block(Renderer renderer, int? index = null)
    {
        var block = new MaterialPropertyBlock();
        if (index.HasValue) renderer.GetPropertyBlock(block, index.Value);
        else renderer.GetPropertyBlock(block);
        return block;
    }

    private static Texture2D Splatmap(Renderer renderer) => (Texture2D)Block(renderer).GetTexture(Shader.PropertyToID("_Control"));

    private static float Flash(Transform renderer) => Block(renderer.GetComponent<Renderer>()).GetColor(Shader.PropertyToID("_BaseColor")).r;

    /// <summary>Height of the mesh triangle under (x, z), by barycentric weights.</summary>
    private static float MeshHeight(Mesh mesh, float x, float z)
    {
        Vector3[] v = mesh.vertices;
        int[] t = mesh.triangles;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d, wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            if (wa >= -1e-4f && wb >= -1e-4f && 1f - wa - wb >= -1e-4f) return wa * a.y + wb * b.y + (1f - wa - wb) * c.y;
        }

        return float.NaN;
    }

    private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    private static T ViewAt<T>(float x, float z) where T : Component => All<T>().Single(v => Mathf.Abs(v.transform.position.x - x) < 0.01f && Mathf.Abs(v.transform.position.z - z) < 0.01f);

    private static Transform Find(Component root, string path) =>
        path.Split('/').Aggregate(root.transform, (parent, name) => parent.Cast<Transform>().Single(child => child.name == name));

    private static IEnumerable<AudioSource> Sources() => All<AudioSource>().Where(s => s.clip);

    private static IEnumerable<GameObject> Named(string name) => All<GameObject>().Where(g => g.name == name);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

    private static void Scene(string name, Action build)
    {
        SceneManager.RegisterScene(name, build);
        SceneManager.LoadScene(name);
    }

    private static GameObject Go(string name, Transform parent = null, bool active = true)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.SetActive(active);
        return gameObject;
    }

    private static T Add<T>(string name, Transform parent = null) where T : Component => Go(name, parent).AddComponent<T>();

    /// <summary>Sets serialized fields by name, as the inspector does.</summary>
    private static T Wire<T>(T target, params object[] namesAndValues)
    {
        for (int i = 0; i < namesAndValues.Length; i += 2)
            Field(target.GetType(), (string)namesAndValues[i]).SetValue(target, namesAndValues[i + 1]);
        return target;
    }

    private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? Field(type.BaseType, name);
}
