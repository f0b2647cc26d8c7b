using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Game;
using Hellmets.Networking;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Interfaces;
using Hellmets.UI.Components;
using Hellmets.UI.Screens;
using Reflex.Core;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using NVector2 = System.Numerics.Vector2;
using NVector3 = System.Numerics.Vector3;

namespace Hellmets.Tests;

// The local match through GameSessionController as the game scene joins it, and the input, HUD and id rules it rests on.
public class LocalMatchTests
{
    public LocalMatchTests() => EngineLoop.Reset();

    // Holds (true), releases (false) or taps (null) keys, then runs a frame.
    private static void Keys(bool? down, params KeyCode[] keys)
    {
        foreach (KeyCode key in keys)
        {
            if (down == null) Input.PressKey(key);
            else Input.SetKey(key, down.Value);
        }
        EngineLoop.RunFrame();
    }

    /// <summary>
    /// x and z are compared with the vector's X and Y, within 0.001.
    /// </summary>
    private static void Near(float x, float z, NVector2 actual) => Assert.True(NVector2.Distance(new NVector2(x, z), actual) < 0.001f, $"expected ({x}, {z}), got {actual}");

    [Fact]
    public void IntentBuilder_CameraRelativeLatchedAndLocked()
    {
        var root = new VisualElement();
        var wheel = new BuildWheel(root);
        wheel.SetWeaponSet(WeaponSet.Create(WeaponSetId.Standard));
        var playerInput = new GameObject("Input").AddComponent<PlayerInput>();
        playerInput.actions = Resources.Load<InputActionAsset>("PlayerControls");
        playerInput.actions.FindActionMap("Player", true).Enable();
        var builder = new IntentBuilder();
        int menus = 0;
        builder.MenuPressed += () => menus++;
        builder.Init(playerInput, 2, wheel);
        // The intent copies its tick from the world, so 41 shows up as intent._tick.
        var world = new World { _tick = 41 };
        var cam = new GameObject("Camera").AddComponent<Camera>();
        // Pitched down and looking along +X: W walks +X, a look to the right aims -Z and wins over walking.
        cam.transform.rotation = Quaternion.Euler(50f, 90f, 0f);
        Keys(true, KeyCode.W);
        Intent intent = builder.CollectInput(world, cam);
        Assert.Equal((41, 2), (intent._tick, intent._playerId));
        // With the camera's forward flattened to the ground, W walks along +X despite the 50
        // degree pitch.
        Near(1f, 0f, intent._move);
        Keys(false, KeyCode.W);
        Keys(true, KeyCode.RightArrow);
        Near(0f, -1f, builder.CollectInput(world, cam)._aim);
        // Looking straight down, the camera's up vector is forward (here -Z).
        cam.transform.rotation = Quaternion.Euler(90f, 180f, 0f);
        Keys(false, KeyCode.RightArrow);
        Keys(true, KeyCode.W);
        Near(0f, -1f, builder.CollectInput(world, cam)._move);
        Keys(false, KeyCode.W);

        // Taps in a frame without a tick reach the next tick once.
        Keys(null, KeyCode.Tab, KeyCode.E, KeyCode.B, KeyCode.Space);
        // A frame without a collect lies between the taps and the tick, so the builder has to hold
        // them until the next CollectInput.
        EngineLoop.RunFrame();
        intent = builder.CollectInput(world, null);
        Assert.True(intent._switchHellmet && intent._interact && intent._fire && intent._setBoxOrder);
        // B moves the build order from Ammo to Health, both in the intent and on the wheel.
        Assert.Equal((BoxOrderType.Health, BoxOrderType.Health), (intent._boxOrder, wheel.Selected));
        // The latched presses go out with one tick only, so the second collect has none of them.
        intent = builder.CollectInput(world, null);
        Assert.False(intent._switchHellmet || intent._interact || intent._fire || intent._setBoxOrder);

        // Locked: only tick and player id; presses made meanwhile are dropped, Escape still counts.
        builder.InputLocked = true;
        Keys(null, KeyCode.Tab, KeyCode.Escape);
        // Equality with an intent that has only tick and player id set means every other field
        // stays at its default.
        Assert.Equal(new Intent { _tick = 41, _playerId = 2 }, builder.CollectInput(world, null));
        Assert.Equal(1, menus);
        builder.InputLocked = false;
        // Tab pressed while locked is not carried over after unlocking.
        Assert.False(builder.CollectInput(world, null)._switchHellmet);
        builder.UnregisterEvents();
        // After UnregisterEvents, Escape no longer raises MenuPressed, so the count stays at 1.
        Keys(null, KeyCode.Escape);
        Assert.Equal(1, menus);
    }

    [Fact]
    public void LocalIdProvider_GivesIdsToSpawnsAndTakesThemBackExceptTowers()
    {
        World world = WorldFactory.Build("Prototype", 2, 2, WeaponSetId.Standard, 19200, null, true, new bool[2]);
        world._tick = 9;
        // Snapshot of the ids in use before the spawns, so the ids handed out can be checked as
        // new.
        var used = (byte[])world._idInUse.Clone();
        var ids = new LocalIdProvider();
        world._spawnEvents.Add(new ItemSpawnEvent { Position = new NVector3(5f, 0f, 5f), Type = ItemType.Rifle });
        world._spawnEvents.Add(new BoxSpawnEvent { Position = new NVector3(6f, 0f, 6f) });
        world._spawnEvents.Add(new ProjectileSpawnEvent { Type = ProjectileType.Bazooka, FromTower = true });
        ids.ProcessSpawnsAndDespawns(world);
        Assert.Empty(world._spawnEvents);
        ItemState item = world._items.Last();
        ProjectileState projectile = Assert.Single(world._projectiles);
        byte[] given = { item._id, Assert.Single(world._boxes)._id, projectile._id };
        // A tower projectile gets player id 0, and its prediction id takes the world tick of 9.
        Assert.Equal((ItemType.Rifle, 0, 9), (item._itemType, (int)projectile._playerId, projectile._predictionId._tick));
        Assert.Equal(3, given.Distinct().Count());
        Assert.DoesNotContain(given, id => id == 0 || used[id] != 0);

        byte towerId = world._towers[0]._id;
        world._despawnEvents.Add(new ItemDespawnEvent { EntityId = item._id });
        world._despawnEvents.Add(new TowerDespawnEvent { EntityId = towerId });
        ids.ProcessSpawnsAndDespawns(world);
        Assert.Empty(world._despawnEvents);
        Assert.False(world._items.Any(i => i._id == item._id) || world._towers.Any(t => t._id == towerId));
        // The item's id is freed (0). The tower's id stays marked (1) although the tower is gone,
        // and the box keeps its id (1).
        Assert.Equal(new byte[] { 0, 1, 1 }, new[] { world._idInUse[item._id], world._idInUse[towerId], world._idInUse[given[1]] });
    }

    [Fact]
    public void LocalMatch_ConnectStartPlayPauseEndAndQuitToTheMenu()
    {
        Container container = StartHost(false);
        bool menuLoaded = false;
        // Loading the main menu only sets this flag, so quitting to the menu can be seen without
        // building it.
        SceneManager.RegisterScene("MainMenu", () => menuLoaded = true);
        Hellmets.Host.HostScenes.LoadGame();
        EngineLoop.RunFrame();
        var controller = First<GameSessionController>();
        VisualElement hud = Root(First<HUD>()), end = Root(First<EndScreen>());
        IngameHud ingameHud = First<IngameHud>();
        VisualElement ingame = Root(ingameHud), ingamePanel = ingame.Q<VisualElement>(className: "ingame-hud");
        Label prompt = hud.Q<Label>(className: "hud-device-prompt");
        Button start = ButtonOf(hud, "Start");
        Assert.True(Shown(prompt) && Shown(start) && !Shown(ingamePanel));

        // Any key binds the input device; then Start begins the local match.
        Keys(null, KeyCode.Return);
        Assert.True(container.Resolve<IInputHandler>().PlayerInput && !Shown(prompt));
        start.Click();
        Assert.True(!Shown(start) && Shown(ingamePanel));
        EngineLoop.RunFrame();
        // The match starts with 12 rounds and Ammo as the build order.
        Assert.Equal(new[] { "Munition: 12", "Bauauftrag: Ammo (Ammo)" }, Texts(ingame, "ammo").Concat(Texts(ingame, "build-order")));

        // The minimap: the local base's house is allied, base 2's hostile; the observed hellmet moves north.
        Assert.Equal(new[] { Color.green, Color.red }, ingame.Query<VisualElement>(className: "minimap-dot--base").ToList().Select(d => d.style.backgroundColor.value));
        VisualElement self = ingame.Q<VisualElement>(className: "minimap-dot--self");
        float startTop = self.style.top.value.value;
        Input.SetKey(KeyCode.W, true);
        Input.SetKey(KeyCode.Space, true);
        // Firing for 1.05 s uses 2 to 4 of the 12 rounds. The clock counts down from 05:00, so it
        // reads 04:5x.
        EngineLoop.RunSeconds(1.05f);
        Assert.True(self.style.top.value.value < startTop - 5f, "the hellmet walks towards +Z");
        Assert.Matches("^Munition: (8|9|10)$", Texts(ingame, "ammo")[0]);
        Assert.Matches("^04:5[0-9]$", Texts(ingame, "time")[0]);

        // B takes the next build order, Tab the next hellmet; the one left behind stands still.
        Keys(null, KeyCode.B, KeyCode.Tab);
        EngineLoop.RunSeconds(0.1f);
        Assert.Equal("Bauauftrag: Health (Health)", Texts(ingame, "build-order")[0]);
        Assert.Equal(new[] { false, true, false, false }, ingame.Query<VisualElement>(className: "hellmet-slot").ToList().Select(s => s.ClassListContains("hellmet-slot--active")));
        // Building the world again with the same arguments gives the id of base 0's first hellmet.
        // This holds only while WorldFactory builds the same world from the same arguments.
        byte leftBehind = WorldFactory.Build("Prototype", 2, 2, WeaponSetId.Standard, 19200, null, true, new bool[2])._bases[0]._hellmetIds[0];
        Assert.True(First<WorldRenderer>().TryGetHellmetView(leftBehind, out Transform left));
        // A SpeedZ of 0 shows that the hellmet left behind no longer walks.
        Assert.Equal(0f, left.GetComponent<Animator>().GetFloat("SpeedZ"));

        // Escape opens the pause menu, focuses "Weiter" and locks the input (W and Space still held).
        Keys(null, KeyCode.Escape);
        Button resume = ButtonOf(ingame, "Weiter");
        Assert.True(ingameHud.PauseMenu.IsOpen && resume.focusController.focusedElement == resume);
        // The snapshot is taken a frame after Escape. Half a second later neither the minimap
        // position nor the ammo may change, although W and Space are still held.
        EngineLoop.RunFrame();
        (float, string) frozen = (self.style.top.value.value, Texts(ingame, "ammo")[0]);
        EngineLoop.RunSeconds(0.5f);
        Assert.Equal(frozen, (self.style.top.value.value, Texts(ingame, "ammo")[0]));

        // Leaving asks first; cancelling keeps the match.
        ButtonOf(ingame, "Spiel verlassen").Click();
        VisualElement dialog = Root(First<ConfirmationBoxController>());
        Assert.Contains("Spiel verlassen", Texts(dialog, "panel-header"));
        ButtonOf(dialog, "Abbrechen").Click();
        Assert.True(ingameHud.PauseMenu.IsOpen && !container.Resolve<IConfirmationBox>().IsVisible);
        resume.Click();
        Assert.False(ingameHud.PauseMenu.IsOpen);
        // The keys are released so that the rest of the match runs without the local hellmet
        // walking or firing.
        Keys(false, KeyCode.W, KeyCode.Space);

        // The match runs to its end (at most its five minutes).
        VisualElement endPanel = end.Q<VisualElement>(className: "end-screen");
        // 700 frames of 0.5 s make 350 s, more than the five-minute match, so the loop ends only
        // through the end screen.
        for (int i = 0; i < 700 && !Shown(endPanel); i++)
            EngineLoop.RunFrame(0.5f);
        Assert.Contains(Texts(end, "panel-header")[0], new[] { "Sieg", "Niederlage", "Unentschieden" });
        Assert.Equal(new[] { "Player 1", "Bot 1" }, Texts(end, "end-score-row").Select(row => row.Split(':')[0]));
        ButtonOf(end, "Zum Hauptmenue").Click();
        EngineLoop.RunFrame();
        // Quitting loads the menu and destroys the controller and the renderer, and destroyed
        // objects convert to false.
        Assert.True(menuLoaded && !controller && !First<WorldRenderer>());
    }

    [Fact]
    public void EndScreen_ShowsWinDefeatOrDrawWithNamedScores_AndQuits()
    {
        // Anna (1) and Ben (3) are on team 1, and Bob (2) is on team 2.
        new GameObject("MatchData").AddComponent<MatchData>().PlayerData = new List<PlayerData>
        {
            new PlayerData { Id = 1, Name = "Anna", Team = 1 }, new PlayerData { Id = 2, Name = "Bob", Team = 2 }, new PlayerData { Id = 3, Name = "Ben", Team = 1 },
        };
        var endScreen = new GameObject("End").AddComponent<EndScreen>();
        int quits = 0;
        endScreen.onQuit.AddListener(() => quits++);
        VisualElement root = Root(endScreen);
        var scores = new[] { new PlayerScore { PlayerId = 1, Kills = 3, Deaths = 1 }, new PlayerScore { PlayerId = 7 } };
        // Returns the header, the reason and the score rows, in that order.
        string[] Show(byte winner, int local)
        {
            endScreen.ShowResult(new MatchResult(winner, EndGameReason.LastBaseStanding, scores), local);
            return Texts(root, "panel-header").Concat(Texts(root, "end-reason")).Concat(Texts(root, "end-score-row")).ToArray();
        }

        // An ally's win is a win; unknown players get a number.
        Assert.Equal(new[] { "Sieg", "Nur noch eine Basis steht.", "Anna: 3 Abschuesse, 1 Tode", "Spieler 7: 0 Abschuesse, 0 Tode" }, Show(3, 1));
        // Bob's win is Anna's defeat. Winner 0 is a draw whoever is local.
        Assert.Equal(new[] { "Niederlage", "Unentschieden" }, new[] { Show(2, 1)[0], Show(0, 2)[0] });
        ButtonOf(root, "Zum Hauptmenue").Click();
        Assert.Equal(1, quits);
    }
}
