using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Hellmets.Game;
using Hellmets.Game.Gameplay;
using Hellmets.Game.Gameplay.Hellmet;
using Hellmets.Game.Utils;
using Hellmets.Host;
using Hellmets.Services.Implementations;
using Hellmets.Services.Interfaces;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using NVector3 = System.Numerics.Vector3;

namespace Hellmets.Tests;

public class ViewsTests
{
    private readonly AudioManager _audio;
    private WorldRenderer _renderer;
    private World _world;

    /// <summary>
    /// The concrete AudioManager is needed for MusicIsPlaying and MusicTime.
    /// </summary>
    public ViewsTests() => _audio = (AudioManager)StartHost(false).Resolve<IAudioManager>();

    [Fact]
    public void Terrain_MeshSplatmapCutoutsThemeAndScatter()
    {
        // A fixed seed on a 33x33 grid: columns x >= 30 form a cliff at 40, a rough patch covers x
        // 12..15, z 24..27, and the rest is flat at 0.
        var heights = new byte[33, 33];
        var random = new System.Random(7);
        for (int z = 0; z < 33; z++)
        for (int x = 0; x < 33; x++)
            heights[x, z] = (byte)(x >= 30 ? 40 : x >= 12 && x <= 15 && z >= 24 && z <= 27 ? random.Next(40) : 0);
        HostScenes.LoadGame();
        MapRenderer map = First<MapRenderer>();
        var grassPrefab = new GameObject("Grass");
        grassPrefab.SetActive(false);
        map.GetComponent<TerrainDetailScatter>().Set("layers", new[] { new TerrainDetailScatter.DetailLayer { prefab = grassPrefab, channel = 2, density = 1f } });
        var (filter, collider, renderer) = (map.GetComponent<MeshFilter>(), map.GetComponent<MeshCollider>(), map.GetComponent<MeshRenderer>());

        map.DrawMap(OneBase(heights));
        Mesh mesh = filter.sharedMesh;
        Assert.Same(mesh, collider.sharedMesh);
        // One vertex per height sample: 257 * 257.
        Assert.Equal(257 * 257, MapRenderer.BuildMesh(new byte[257, 257]).vertices.Length);
        // 32 * 32 quads * 6 indices = 6144. Vertex 3 * 33 + 31 is (x 31, z 3), where height 40
        // gives y 5, so one eighth per step.
        Assert.Equal((32 * 32 * 6, 5f), (mesh.triangles.Length, mesh.vertices[3 * 33 + 31].y));
        for (int i = 0; i < 40; i++)
        {
            float x = 11f + (float)random.NextDouble() * 6f, z = 23f + (float)random.NextDouble() * 6f;
            // Random points over the rough patch must match SampleMeshHeight to three decimals.
            Assert.Equal(MeshHeight(mesh, x, z), MapRenderer.SampleMeshHeight(heights, x, z), 3);
        }

        // Iron at the base (8,8), earth in the centre, dirt on the cliff, stone on flat ground.
        Texture2D splat = Splatmap(renderer);
        // The splatmap has 4 texels per map unit, so (32,32) is map (8,8), (64,64) is the centre
        // (16,16) and (118,16) lies on the cliff.
        Assert.True(splat.GetPixel(32, 32).b > 0.9f && splat.GetPixel(64, 64).a > 0.9f && splat.GetPixel(118, 16).g > 0.3f);
        Assert.True(splat.GetPixel(8, 120).g < 0.1f && splat.GetPixel(8, 120).r > 0.9f);

        // A new height map only moves the vertices of the same mesh.
        heights = (byte[,])heights.Clone();
        heights[31, 3] = 80;
        map.DrawMap(OneBase(heights));
        Assert.True(mesh == filter.sharedMesh && mesh.vertices[3 * 33 + 31].y == 10f);

        // The burrow's four quads are left out of the visible mesh and of the scatter.
        map.ApplyCutouts(new[] { new Rect(4f, 4f, 2f, 2f) });
        EngineLoop.RunFrame();
        Assert.Equal(((32 * 32 - 4) * 6, 32 * 32 * 6), (filter.sharedMesh.triangles.Length, collider.sharedMesh.triangles.Length));
        Transform[] grass = map.transform.Cast<Transform>().ToArray();
        Assert.NotEmpty(grass);
        Assert.All(grass, g => Assert.True((new Vector2(g.position.x, g.position.z) - new Vector2(8f, 8f)).magnitude < 10f));
        Assert.DoesNotContain(grass, g => g.position.x >= 4f && g.position.x < 6f && g.position.z >= 4f && g.position.z < 6f);

        // A theme swaps the material, repaints without the centre ring and scatters nothing.
        var lava = new Material("Lava", "_Control");
        // A zero centre radius paints no centre ring, and overriding the detail layers with none
        // scatters nothing.
        map.ApplyTheme(ScriptableObject.CreateInstance<MapTheme>().Set("terrainMaterial", lava).Set("overrideSplatmap", true)
            .Set("splatmap", new SplatmapSettings { centerRadius = 0f }).Set("overrideDetailLayers", true));
        EngineLoop.RunFrame();
        Assert.True(renderer.sharedMaterial == lava && Splatmap(renderer).GetPixel(64, 64).a < 0.05f && map.transform.childCount == 0);
    }

    [Fact]
    public void WorldRenderer_Init_DrawsThemedMap_PulsesWithMusic_AndUnloads()
    {
        StartMatch();
        MapRenderer map = First<MapRenderer>();
        Assert.Equal("Prototype Terrain", map.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.True(Named("PostProcessing").Single().activeSelf && _audio.MusicIsPlaying && RenderSettings.ambientSkyColor.Equals(new Color(0.9f, 0.6f, 0.48f)));
        // The Prototype map draws fewer triangles than a full 47x47-quad grid because of its
        // cutouts.
        Assert.True(map.GetComponent<MeshFilter>().sharedMesh.triangles.Length < 47 * 47 * 6 && map.transform.childCount > 0, "cutouts, and the scene's props on the terrain");
        Vector3 house = _renderer.BaseHouse(2).position;
        Near(new Vector3(42f, house.y, 42f), house);

        MusicPulse pulse = First<MusicPulse>();
        Light light = pulse.GetComponentInChildren<Light>();
        EngineLoop.RunSeconds(0.3f);
        // The time is read before the frame the pulse uses it in.
        float time = _audio.MusicTime;
        EngineLoop.RunFrame();
        // Beats every 0.5 s and decays by exp(-6 * phase). At time 0.3, beat = exp(-1.8) ≈ 0.165,
        // giving a scale of about 1.017.
        float beat = Mathf.Exp(-(time % 0.5f) * 6f);
        Assert.Equal(1f + 0.1f * beat, pulse.transform.localScale.x, 3);
        Assert.Equal(2f * Mathf.Lerp(1f, 1.5f, beat), light.intensity, 3);
        Assert.Equal(0.5f * Mathf.Lerp(1f, 2f, beat), Block(pulse.GetComponent<MeshRenderer>(), 0).GetColor(Shader.PropertyToID("_EmissionColor")).g, 3);

        _renderer.UnloadMapVisuals();
        Assert.False(_audio.MusicIsPlaying || map.gameObject.activeSelf || All<Item>().Any() || All<HellmetAnimator>().Any());
    }

    [Fact]
    public void ItemAndTowerViews_GlowTintFlashBurnAndCrumble()
    {
        StartMatch();
        EngineLoop.RunFrame();
        Item ammo = ViewAt<Item>(24f, 16f);
        Transform mesh = Find(ammo, "Visual/ammo");
        var glow = Find(ammo, "ItemGlow").GetComponent<MeshRenderer>();
        Assert.True(mesh.gameObject.activeSelf && glow.enabled);
        Assert.Equal(new Color(1f, 0.75f, 0.2f), Block(glow).GetColor(Shader.PropertyToID("_Color")));
        // Despawning hides the item, its mesh and its glow at the next ApplyWorld.
        _world.DespawnItem(_world._items[0]._id);
        _renderer.ApplyWorld(_world);
        Assert.False(ammo.gameObject.activeSelf || glow.enabled || mesh.gameObject.activeSelf);

        // Base 1's tower: red, its glow keys red by their luminance (white, yellow).
        TowerState tower = _world._towers[0];
        TowerScript view = ViewAt<TowerScript>(tower._position.X, tower._position.Z);
        Assert.Equal(Color.red, Find(view, "Model").GetComponent<Renderer>().material.color);
        GradientColorKey[] keys = view.GetComponentInChildren<ParticleSystem>().colorOverLifetime.color.gradient.colorKeys;
        Assert.Equal(1f, keys[0].color.r, 3);
        Assert.Equal(0.842f, keys[1].color.r, 3);
        Assert.Equal(0f, keys[1].color.g);

        // 30 health triggers the damage flash and the fire.
        tower._health = 30;
        _world._towers[0] = tower;
        _renderer.ApplyWorld(_world);
        EngineLoop.RunFrame();
        Assert.True(Flash(Find(view, "Model")) > 1f && Find(view, "Damage Fire/Fire").gameObject.activeSelf);

        _world.DespawnTower(tower._id);
        _renderer.ApplyWorld(_world);
        Assert.False(view.gameObject.activeSelf);
        Near(tower._position.FromVec3(), Named("Tower Debris(Clone)").Single().transform.position);

        // Reused for a neutral tower, the pooled view drops the red tint.
        _world.SpawnTower(200, 0, tower._position);
        _renderer.ApplyWorld(_world);
        Assert.True(view.gameObject.activeSelf);
        Assert.NotEqual(Color.red, Find(view, "Model").GetComponent<Renderer>().sharedMaterial.color);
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
        hellmet._vehicleId = vehicle._id;
        hellmet._velocity = new NVector3(8f, 0f, 0f);
        Apply(hellmet, vehicle);
        EngineLoop.RunSeconds(0.5f);
        VehicleScript tank = ViewAt<VehicleScript>(vehicle._position.X, vehicle._position.Z);
        // A bottom rotation of 90 turns the hull's forward to +x.
        Near(Vector3.right, tank.transform.forward);
        Assert.Equal(30f, tank.VisualObject.Top.transform.localEulerAngles.z, 1);
        Assert.Same(tank.VisualObject.HellmetAttachPoint.transform, hellmetView.parent);
        Assert.Equal(0f, animator.GetFloat("SpeedX"));
        Animator body = tank.VisualObject.GetComponent<Animator>();
        Assert.Equal((-1f, 1f), (body.GetFloat("SpeedLeft"), body.GetFloat("SpeedRight")));
        _world._vehicleFireEvents.Add(vehicle._id);
        _renderer.ExecuteOwnEvents(_world, 1);
        Assert.True(body.GetBool("Fire"));

        // Down to a third: flash, fire and hull shake; repaired: fire and shake stop.
        Transform fire = Find(tank, "Damage Fire/Fire"), hull = Find(tank, "Visual/Hull");
        vehicle._health = 100;
        Apply(hellmet, vehicle);
        Assert.True(Flash(hull) > 1f && fire.gameObject.activeSelf && hull.localPosition != Vector3.zero);
        vehicle._health = 300;
        Apply(hellmet, vehicle);
        Assert.True(!fire.gameObject.activeSelf && hull.localPosition.Equals(Vector3.zero));

        // A despawned tank leaves its driver standing on the ground.
        _world._vehicles.Clear();
        hellmet._vehicleId = 0;
        Apply(hellmet);
        Assert.True(hellmetView.parent == null && hellmetView.gameObject.activeInHierarchy);
        Near(hellmet._position.FromVec3(), hellmetView.position);
    }

    [Fact]
    public void ProjectileAndHitScanViews_LaunchExplodeAndTrace()
    {
        StartMatch();
        // A crate one unit to +x of the blast must be pushed away and up.
        var crate = new GameObject("Crate").AddComponent<Rigidbody>();
        crate.gameObject.AddComponent<MeshCollider>();
        crate.transform.position = new Vector3(11f, 2f, 10f);
        var origin = new Vector3(10f, 2f, 10f);
        // The predicted shot (id 0) and the server's spawn of it (id 200) share the prediction id: one view, one launch.
        var shot = new PredictionId { _tick = 1, _predictionId = 1, _ownerId = 1 };
        _world.SpawnProjectile(0, new NVector3(10f, 2f, 10f), new NVector3(0f, 0f, 5f), ProjectileType.Bazooka, shot, 1, false, false);
        _renderer.ApplyWorld(_world);
        ProjectileScript rocket = All<ProjectileScript>().Single();
        _world.DespawnProjectile(0);
        _world.SpawnProjectile(200, new NVector3(10f, 2f, 10f), new NVector3(0f, 0f, 5f), ProjectileType.Bazooka, shot, 1, false, false);
        _renderer.ApplyWorld(_world);
        Assert.True(rocket == All<ProjectileScript>().Single() && rocket.gameObject.activeSelf);
        Assert.Single(Named("Muzzle Flash(Clone)"));
        Assert.True(Find(rocket, "Visual/Rocket").gameObject.activeSelf);
        Near(Vector3.forward, rocket.transform.forward);
        Near(origin, Sources().Single(s => s.clip.name == "Bazooka").transform.position);

        _world.DespawnProjectile(200);
        _renderer.ApplyWorld(_world);
        Assert.False(rocket.gameObject.activeSelf);
        Near(origin, Named("Explosion(Clone)").Single().transform.position);
        Assert.Single(Sources(), s => s.clip.name == "Explosion");
        Assert.True(crate.linearVelocity.x > 0f && crate.linearVelocity.y > 0f, crate.linearVelocity.ToString());
        Assert.False(Named("Trail").Single().GetComponent<ParticleSystem>().isPlaying);

        // A bot's tracer plays with its tick's world, the local player's with ExecuteOwnEvents, each once.
        _world._tick = 5;
        // Player 2's tracer plays at ApplyWorld. Player 1's play only through ExecuteOwnEvents,
        // and the ApplyWorld after doesn't repeat them, so there are 3.
        _world._hitScanEvents.Add(Shot(2, true, false));
        _renderer.ApplyWorld(_world);
        Assert.Single(All<HitScanScript>());
        _world._hitScanEvents.Add(Shot(1, true, true));
        _world._hitScanEvents.Add(Shot(1, false, true));
        _renderer.ExecuteOwnEvents(_world, 1);
        _renderer.ApplyWorld(_world);
        Assert.Equal(3, All<HitScanScript>().Length);
        // Only the two primary shots play a sound, and only the two surface hits spawn an impact.
        Assert.Equal((2, 2), (Sources().Count(s => s.clip.name == "Shot"), Named("Impact(Clone)").Count()));
        EngineLoop.RunSeconds(0.07f);
        Assert.Contains(All<HitScanScript>(), h => Vector3.Distance(h.transform.position, new Vector3(15f, 1f, 10f)) < 1e-3f);
        EngineLoop.RunSeconds(0.1f);
        // Within 0.17 s every tracer has finished.
        Assert.Empty(All<HitScanScript>());
    }

    [Fact]
    public void AudioManager_WithAudioPlayer_PlaysEffectsMusicAndMixesVolumes()
    {
        SceneManager.LoadScene("Boot");
        var hit = AudioClip.Create("hit", 0.5f);
        // An effect's volume is master * sounds * its own: 0.5 * 0.4 * 0.5 = 0.1, or 0.2 at its
        // default of 1.
        _audio.SetMasterVolume(0.5f);
        _audio.SetMusicVolume(0.5f);
        _audio.SetSoundsVolume(0.4f);
        _audio.PlaySFX(hit, new Vector3(1f, 2f, 3f), 0.5f);
        _audio.PlaySFX((AudioResource)hit, Vector3.zero);
        AudioSource[] effects = Sources().Where(s => s.clip == hit && s.isPlaying).ToArray();
        Assert.Equal(2, effects.Length);
        Assert.Contains(effects, s => s.transform.position.Equals(new Vector3(1f, 2f, 3f)) && Mathf.Abs(s.volume - 0.1f) < 1e-4f);
        Assert.Contains(effects, s => Mathf.Abs(s.volume - 0.2f) < 1e-4f);
        EngineLoop.RunSeconds(0.6f);
        // A 0.5 s effect is gone after 0.6 s.
        Assert.DoesNotContain(Sources(), s => s.clip == hit);

        var song = AudioClip.Create("song", 2f);
        _audio.PlayMusic(song);
        EngineLoop.RunSeconds(0.5f);
        // Music is master * music: 0.5 * 0.5 = 0.25.
        Assert.Equal(0.25f, Sources().Single(s => s.clip == song).volume, 4);
        EngineLoop.RunSeconds(2f);
        // After 2.5 s of a 2 s song, the time reads 0.5, so the music loops.
        Assert.True(_audio.MusicIsPlaying && Mathf.Abs(_audio.MusicTime - 0.5f) < 0.05f);
        _audio.StopMusic();
        Assert.False(_audio.MusicIsPlaying);
    }

    [Fact]
    public void MatchData_KeepsOneInstance_AndAlliesOnlyBySharedTeam()
    {
        SceneManager.LoadScene("Boot");
        // The second MatchData is removed on the next frame, and the first stays Instance.
        new GameObject("Second").AddComponent<MatchData>();
        EngineLoop.RunFrame();
        MatchData data = Assert.Single(All<MatchData>());
        Assert.Same(data, MatchData.Instance);
        data.PlayerData = new byte[] { 1, 1, 2, 0, 0 }.Select((team, i) => new PlayerData { Id = i + 1, Team = team }).ToList();
        // Team 0 makes no allies, except a player with itself. An unknown id, or no player data at
        // all, is never an ally.
        Assert.Equal(new[] { true, false, false, true, false }, new[] { data.IsAlly(1, 2), data.IsAlly(1, 3), data.IsAlly(4, 5), data.IsAlly(4, 4), data.IsAlly(1, 6) });
        data.PlayerData = null;
        Assert.False(data.IsAlly(1, 2));
    }

    // The host's game scenes and a two-base match, started as GameSessionController.Init does.
    private void StartMatch()
    {
        HostScenes.LoadGame();
        _renderer = First<WorldRenderer>();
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
        // Vehicle views are read after one frame of the renderer's update.
        if (vehicle.HasValue) EngineLoop.RunFrame();
    }

    private static HitScanEvent Shot(byte playerId, bool primary, bool surface) => new HitScanEvent
    {
        _origin = new NVector3(10f, 1f, 10f), _direction = NVector3.UnitX, _length = 5.5f, _isSurfaceHit = surface, _playerId = playerId, _isPrimary = primary,
    };

    /// <summary>
    /// Base 1 with its construction surface at (8,8) and its house at (5,5); the iron and scatter
    /// checks centre on (8,8).
    /// </summary>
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

    /// <summary>
    /// The red channel of _BaseColor; above 1 means the damage flash is on.
    /// </summary>
    private static float Flash(Transform renderer) => Block(renderer.GetComponent<Renderer>()).GetColor(Shader.PropertyToID("_BaseColor")).r;

    // Height of the mesh triangle under (x, z), by barycentric weights.
    private static float MeshHeight(Mesh mesh, float x, float z)
    {
        Vector3[] v = mesh.vertices;
        int[] t = mesh.triangles;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            // The barycentric denominator, twice the signed area of the triangle in x and z.
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d, wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            if (wa >= -1e-4f && wb >= -1e-4f && 1f - wa - wb >= -1e-4f) return wa * a.y + wb * b.y + (1f - wa - wb) * c.y;
        }
        return float.NaN;
    }

    /// <summary>
    /// Single throws when no view, or more than one, lies within 0.01 in x and z.
    /// </summary>
    private static T ViewAt<T>(float x, float z) where T : Component => All<T>().Single(v => Mathf.Abs(v.transform.position.x - x) < 0.01f && Mathf.Abs(v.transform.position.z - z) < 0.01f);

    /// <summary>
    /// Follows direct children only. Single throws on a missing or duplicated name.
    /// </summary>
    private static Transform Find(Component root, string path) =>
        path.Split('/').Aggregate(root.transform, (parent, name) => parent.Cast<Transform>().Single(child => child.name == name));

    /// <summary>
    /// Only sources with a clip assigned.
    /// </summary>
    private static IEnumerable<AudioSource> Sources() => All<AudioSource>().Where(s => s.clip);

    private static IEnumerable<GameObject> Named(string name) => All<GameObject>().Where(g => g.name == name);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");
}
