using System.Collections.Generic;
using System.Linq;
using Hellmets.Boot;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Game;
using Hellmets.Host;
using Hellmets.Networking;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Interfaces;
using Hellmets.UI.Components;
using Hellmets.UI.Screens;
using Reflex.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using NVector2 = System.Numerics.Vector2;
using NVector3 = System.Numerics.Vector3;
using Object = UnityEngine.Object;

namespace Hellmets.Tests;

/// <summary>
/// The local match through GameSessionController as the game scene joins it, and the input,
/// HUD and id rules it rests on.
/// </summary>
public class LocalMatchTests
{
    public LocalMatchTests() => EngineLoop.Reset();

    private static PlayerInput NewPlayerInput()
    {
        var playerInput = new GameObject("Input").AddComponent<PlayerInput>();
        playerInput.actions = Resources.Load<InputActionAsset>("PlayerControls");
        playerInput.actions.FindActionMap("Player", true).Enable();
        return playerInput;
    }

    /// <summary>Holds (true), releases (false) or taps (null) keys, then runs a frame.</summary>
    private static void Keys(bool? down, params KeyCode[] keys)
    {
        foreach (KeyCode key in keys)
        {
            if (down == null) Input.PressKey(key);
            else Input.SetKey(key, down.Value);
        }
        EngineLoop.RunFrame();
    }

    private static VisualElement Root(Component screen) => screen.GetComponent<UIDocument>().rootVisualElement;

    private static bool Shown(VisualElement element) => element.resolvedStyle.display == DisplayStyle.Flex;

    private static Button ButtonOf(VisualElement root, string text) => root.Query<Button>().ToList().Single(b => b.text == text);

    private static string[] Texts(VisualElement root, string className) => root.Query<Label>(className: className).ToList().Select(l => l.text).ToArray();

    private static void AssertNear(float x, float z, NVector2 actual) =>
        Assert.True(NVector2.Distance(new NVector2(x, z), actual) < 0.001f, $"expected ({x}, {z}), got {actual}");

    [Fact]
    public void IntentBuilder_MovesAndAimsRelativeToTheCamera()
    {
        var builder = new IntentBuilder();
        builder.Init(NewPlayerInput(), 2, null);
        var world = new World { _tick = 41 };
        var cam = new GameObject("Camera").AddComponent<Camera>();
        // Pitched down and turned to look along +X: W walks +X, "right" is -Z.
        cam.transform.rotation = Quaternion.Euler(50f, 90f, 0f);

        Keys(true, KeyCode.W);
        Intent intent = builder.CollectInput(world, cam);
        Assert.Equal((41, 2), (intent._tick, intent._playerId));
        AssertNear(1f, 0f, intent._move);
        AssertNear(1f, 0f, intent._aim);

        // Without a camera the axes are the world's; a diagonal stays at length 1.
        Keys(true, KeyCode.D);
        AssertNear(0.7071f, 0.7071f, builder.CollectInput(world, null)._move);

        // A look input wins over the walking direction.
        Keys(false, KeyCode.W, KeyCode.D);
        Keys(true, KeyCode.RightArrow);
        intent = builder.CollectInput(world, cam);
        Assert.Equal(NVector2.Zero, intent._move);
        AssertNear(0f, -1f, intent._aim);

        // A camera looking straight down takes its up vector as forward (here -Z).
        cam.transform.rotation = Quaternion.Euler(90f, 180f, 0f);
        Keys(false, KeyCode.RightArrow);
        Keys(true, KeyCode.W);
        AssertNear(0f, -1f, builder.CollectInput(world, cam)._move);
    }

    [Fact]
    public void IntentBuilder_LatchesPressesUntilTheNextTick_AndLocksAllButTheMenu()
    {
        var root = new VisualElement();
        var wheel = new BuildWheel(root);
        wheel.SetWeaponSet(WeaponSet.Create(WeaponSetId.Standard));
        var builder = new IntentBuilder();
        int menus = 0;
        builder.MenuPressed += () => menus++;
        builder.Init(NewPlayerInput(), 1, wheel);
        var world = new World { _tick = 5 };

        // Taps in a frame without a tick still reach the next tick, once.
        Keys(null, KeyCode.Tab, KeyCode.E, KeyCode.B, KeyCode.Space);
        EngineLoop.RunFrame();
        Intent intent = builder.CollectInput(world, null);
        Assert.True(intent._switchHellmet && intent._interact && intent._fire && intent._setBoxOrder);
        Assert.Equal((BoxOrderType.Health, BoxOrderType.Health), (intent._boxOrder, wheel.Selected));
        intent = builder.CollectInput(world, null);
        Assert.False(intent._switchHellmet || intent._interact || intent._fire || intent._setBoxOrder);

        // The wheel lists the set's orders with their rewards and wraps around.
        var entries = root.Query<Label>(className: "build-wheel-entry").ToList();
        Assert.Equal(new[] { "Ammo: Ammo", "Health: Health", "Weapon1: Pistol", "Weapon2: Rifle", "Weapon3: Shotgun", "Special: BigHeart" },
            entries.Select(e => e.text));
        for (int i = 0; i < 5; i++)
            wheel.SelectNext();
        Assert.Equal(BoxOrderType.Ammo, wheel.Selected);
        Assert.Equal(new[] { true, false }, entries.Take(2).Select(e => e.ClassListContains("build-wheel-entry--selected")));

        // A held fire button fires every tick.
        Keys(true, KeyCode.Space);
        Assert.True(builder.CollectInput(world, null)._fire && builder.CollectInput(world, null)._fire);

        // Locked: only tick and player id; presses made meanwhile are dropped, Escape still counts.
        builder.InputLocked = true;
        Input.SetKey(KeyCode.W, true);
        Keys(null, KeyCode.Tab, KeyCode.Escape);
        Assert.Equal(new Intent { _tick = 5, _playerId = 1 }, builder.CollectInput(world, null));
        Assert.Equal(1, menus);
        builder.InputLocked = false;
        intent = builder.CollectInput(world, null);
        Assert.True(intent._fire && !intent._switchHellmet);
        AssertNear(0f, 1f, intent._move);

        builder.UnregisterEvents();
        Keys(null, KeyCode.Escape);
        Assert.Equal(1, menus);
    }

    [Fact]
    public void InputHandler_BindsTheFirstPressWhileAccepting_AndKeepsItAcrossScenes()
    {
        SceneManager.RegisterScene("Other", () => new GameObject("Thing"));
        SceneManager.LoadScene("Other");
        var handler = new InputHandler();
        int connected = 0;
        handler.OnInputConnected += () => connected++;

        handler.SetAcceptInput(true);
        handler.SetAcceptInput(false);
        Keys(null, KeyCode.Space);
        Assert.False(handler.PlayerInput);

        handler.SetAcceptInput(true);
        EngineLoop.RunFrame();
        Keys(null, KeyCode.Mouse0);
        Keys(null, KeyCode.E);
        Assert.Equal(1, connected);
        Assert.NotNull(handler.PlayerInput.actions.FindActionMap("Player", false).FindAction("BuildOrder"));

        // Made while "Other" is active, it outlives that scene's unloading.
        SceneManager.LoadScene("Other");
        Assert.True(handler.PlayerInput);
    }

    [Fact]
    public void LocalIdProvider_GivesIdsToSpawnsAndTakesThemBackExceptTowers()
    {
        World world = WorldFactory.Build("Prototype", 2, 2, WeaponSetId.Standard, 19200, null, true, new bool[2]);
        world._tick = 9;
        var used = world._hellmets.Select(h => h._id).Concat(world._towers.Select(t => t._id)).Concat(world._items.Select(i => i._id)).ToList();
        var ids = new LocalIdProvider();
        world._spawnEvents.Add(new ItemSpawnEvent { Position = new NVector3(5f, 0f, 5f), Type = ItemType.Rifle });
        world._spawnEvents.Add(new BoxSpawnEvent { Position = new NVector3(6f, 0f, 6f) });
        world._spawnEvents.Add(new ProjectileSpawnEvent { Type = ProjectileType.Bazooka, FromTower = true });
        ids.ProcessSpawnsAndDespawns(world);

        Assert.Empty(world._spawnEvents);
        ItemState item = world._items.Last();
        ProjectileState projectile = Assert.Single(world._projectiles);
        byte[] given = { item._id, Assert.Single(world._boxes)._id, projectile._id };
        Assert.Equal((ItemType.Rifle, 0, 9), (item._itemType, (int)projectile._playerId, projectile._predictionId._tick));
        Assert.Equal(3, given.Distinct().Count());
        Assert.DoesNotContain(given, id => id == 0 || used.Contains(id));

        byte towerId = world._towers[0]._id;
        world._despawnEvents.Add(new ItemDespawnEvent { EntityId = item._id });
        world._despawnEvents.Add(new TowerDespawnEvent { EntityId = towerId });
        ids.ProcessSpawnsAndDespawns(world);
        Assert.Empty(world._despawnEvents);
        Assert.DoesNotContain(world._items, i => i._id == item._id);
        Assert.DoesNotContain(world._towers, t => t._id == towerId);
        Assert.Equal(new byte[] { 0, 1, 1 }, new[] { world._idInUse[item._id], world._idInUse[towerId], world._idInUse[given[1]] });
    }

    [Fact]
    public void LocalMatch_ConnectStartPlayPauseEndAndQuitToTheMenu()
    {
        Container container = HostScenes.CreateRoot();
        HostScenes.RegisterAll();
        bool menuLoaded = false;
        SceneManager.RegisterScene("MainMenu", () => menuLoaded = true);
        HostScenes.LoadGame();
        EngineLoop.RunFrame();
        var controller = Object.FindFirstObjectByType<GameSessionController>();
        VisualElement hud = Root(Object.FindFirstObjectByType<HUD>());
        IngameHud ingameHud = Object.FindFirstObjectByType<IngameHud>();
        VisualElement ingame = Root(ingameHud);
        VisualElement end = Root(Object.FindFirstObjectByType<EndScreen>());
        Label prompt = hud.Q<Label>(className: "hud-device-prompt");
        Button start = ButtonOf(hud, "Start");
        Assert.True(Shown(prompt) && Shown(start) && hud.Q<TextField>("ip-port").value == "127.0.0.1:7777");
        Assert.False(Shown(ingame.Q<VisualElement>(className: "ingame-hud")));

        // Any key binds the input device; then Start begins the local match.
        Keys(null, KeyCode.Return);
        Assert.True(container.Resolve<IInputHandler>().PlayerInput);
        Assert.False(Shown(prompt));
        start.Click();
        Assert.False(Shown(start));
        Assert.True(Shown(ingame.Q<VisualElement>(className: "ingame-hud")));
        Assert.Equal(new[] { "100%", "100%", "", "" }, Texts(ingame, "hellmet-slot-health"));
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "Munition: 12", "Bauauftrag: Ammo (Ammo)" }, Texts(ingame, "ammo").Concat(Texts(ingame, "build-order")));

        // The minimap: the local base's house is allied, base 2's hostile; the observed hellmet moves north.
        World map = WorldFactory.Build(null, 2, 2, WeaponSetId.Standard, 19200, null, true, new[] { false, true });
        var bases = ingame.Query<VisualElement>(className: "minimap-dot--base").ToList();
        Assert.Equal(new[] { Color.green, Color.red }, bases.Select(d => d.style.backgroundColor.value));
        Assert.Equal(100f * map._bases[0]._baseHousePosition._x / map.MapSizeX, bases[0].style.left.value.value, 2);
        Assert.Equal(100f - 100f * map._bases[0]._baseHousePosition._y / map.MapSizeZ, bases[0].style.top.value.value, 2);
        Assert.True(ingame.Query<VisualElement>(className: "minimap-dot--tower").ToList().Count(Shown) == 2);
        VisualElement self = ingame.Q<VisualElement>(className: "minimap-dot--self");
        float startTop = self.style.top.value.value;

        Input.SetKey(KeyCode.W, true);
        Input.SetKey(KeyCode.Space, true);
        EngineLoop.RunSeconds(1.05f);
        Assert.True(self.style.top.value.value < startTop - 5f, "the hellmet walks towards +Z");
        Assert.Matches("^Munition: (8|9|10)$", Texts(ingame, "ammo")[0]);
        Assert.Matches("^04:5[0-9]$", Texts(ingame, "time")[0]);
        Assert.Equal(new[] { "Leben: 100", "100%", "Pistol" },
            Texts(ingame, "health").Concat(Texts(ingame, "hellmet-slot-health").Take(1)).Concat(Texts(ingame, "hellmet-slot-weapon").Take(1)));

        // B takes the next build order, Tab the next hellmet.
        Keys(null, KeyCode.B, KeyCode.Tab);
        EngineLoop.RunSeconds(0.1f);
        Assert.Equal("Bauauftrag: Health (Health)", Texts(ingame, "build-order")[0]);
        Assert.Equal(new[] { false, true, false, false },
            ingame.Query<VisualElement>(className: "hellmet-slot").ToList().Select(s => s.ClassListContains("hellmet-slot--active")));

        // Escape opens the pause menu, focuses "Weiter" and locks the input (W and Space still held).
        Keys(null, KeyCode.Escape);
        Button resume = ButtonOf(ingame, "Weiter");
        Assert.True(ingameHud.PauseMenu.IsOpen && Shown(resume));
        Assert.Same(resume, resume.focusController.focusedElement);
        EngineLoop.RunFrame();
        (float, string) frozen = (self.style.top.value.value, Texts(ingame, "ammo")[0]);
        EngineLoop.RunSeconds(0.5f);
        Assert.Equal(frozen, (self.style.top.value.value, Texts(ingame, "ammo")[0]));

        // Leaving asks first; cancelling keeps the match.
        ButtonOf(ingame, "Spiel verlassen").Click();
        VisualElement dialog = Root(Object.FindFirstObjectByType<ConfirmationBoxController>());
        Assert.Contains("Spiel verlassen", Texts(dialog, "panel-header"));
        ButtonOf(dialog, "Abbrechen").Click();
        Assert.True(ingameHud.PauseMenu.IsOpen && !container.Resolve<IConfirmationBox>().IsVisible);
        resume.Click();
        Assert.False(ingameHud.PauseMenu.IsOpen || Shown(resume));
        Keys(false, KeyCode.W, KeyCode.Space);

        // The match runs to its end (at most its five minutes).
        VisualElement endPanel = end.Q<VisualElement>(className: "end-screen");
        for (int i = 0; i < 700 && !Shown(endPanel); i++)
            EngineLoop.RunFrame(0.5f);
        Assert.True(Shown(endPanel));
        Assert.Contains(end.Q<Label>(className: "panel-header").text, new[] { "Sieg", "Niederlage", "Unentschieden" });
        Assert.Equal(new[] { "Player 1", "Bot 1" }, Texts(end, "end-score-row").Select(row => row.Split(':')[0]));

        ButtonOf(end, "Zum Hauptmenue").Click();
        EngineLoop.RunFrame();
        Assert.True(menuLoaded && !controller && !Object.FindFirstObjectByType<WorldRenderer>());
    }

    [Fact]
    public void EndScreen_ShowsWinDefeatOrDrawWithNamedScores_AndQuits()
    {
        new GameObject("MatchData").AddComponent<MatchData>().PlayerData = new List<PlayerData>
        {
            new PlayerData { Id = 1, Name = "Anna", Team = 1 }, new PlayerData { Id = 2, Name = "Bob", Team = 2 }, new PlayerData { Id = 3, Name = "Ben", Team = 1 },
        };
        var endScreen = new GameObject("End").AddComponent<EndScreen>();
        int quits = 0;
        endScreen.onQuit.AddListener(() => quits++);
        VisualElement root = Root(endScreen), panel = root.Q<VisualElement>(className: "end-screen");
        Assert.False(Shown(panel));
        var scores = new[] { new PlayerScore { PlayerId = 1, Kills = 3, Deaths = 1 }, new PlayerScore { PlayerId = 7 } };
        string[] Show(byte winner, EndGameReason reason, PlayerScore[] rows, int local)
        {
            endScreen.ShowResult(new MatchResult(winner, reason, rows), local);
            return Texts(root, "panel-header").Concat(Texts(root, "end-reason")).Concat(Texts(root, "end-score-row")).ToArray();
        }

        Assert.Equal(new[] { "Sieg", "Nur noch eine Basis steht.", "Anna: 3 Abschuesse, 1 Tode", "Spieler 7: 0 Abschuesse, 0 Tode" },
            Show(1, EndGameReason.LastBaseStanding, scores, 1));
        Assert.True(Shown(panel));
        // An ally's win is a win; the rows are rebuilt each time.
        Assert.Equal(new[] { "Sieg", "Die Zeit ist abgelaufen." }, Show(3, EndGameReason.TimeUp, null, 1));
        Assert.Equal("Niederlage", Show(2, EndGameReason.TimeUp, scores, 1)[0]);
        Assert.Equal("Unentschieden", Show(0, EndGameReason.TimeUp, scores, 2)[0]);
        ButtonOf(root, "Zum Hauptmenue").Click();
        Assert.Equal(1, quits);
    }
}
