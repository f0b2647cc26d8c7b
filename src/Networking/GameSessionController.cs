/*
 * Runs one match on the client. Unity's Update polls the network manager and advances a fixed-rate
 * tick driver. Each OnTick copies the previous world from a 1024-slot ring buffer into the current
 * slot, collects local input, lets the attached session step it and hands the result to the
 * renderer. A local or networked session is attached before Begin so that its WorldInitialized
 * event reaches Init, which fills the buffers and wires HUD and input. Started then enables
 * ticking, and LateUpdate reads the newest slot for HUD, camera, minimap and clock. GameOver stops
 * the ticks and shows the end screen, whose quit leaves the lobby and swaps back to the main menu
 * scene.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Simulation;
using Hellmets.Game;
using Hellmets.Game.Utils;
using Hellmets.Networking.Sessions;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using Hellmets.UI.Screens;
using Reflex.Attributes;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Hellmets.Networking
{
    public class GameSessionController : MonoBehaviour
    {
        [Inject] private IConnectionInfoProvider _connectionInfoProvider;
        [Inject] private IInputHandler _inputHandler;
        [Inject] private IAudioManager _audioManager;
        [Inject] private NetworkManager _networkManager;
        [Inject] private IMatchFlow _matchFlow;

        [Header("Camera")]
        [SerializeField] private Camera cam;

        [Header("World")]
        [SerializeField] private WorldRenderer worldRenderer;

        [Header("Simulation")]
        [SerializeField] private int tickRate = 64;

        [Header("UI")]
        [SerializeField] private HUD hud;
        [SerializeField] private IngameHud ingameHud;
        [SerializeField] private EndScreen endScreen;

        [Header("Debug")]
        [SerializeField] private string devMapName;

        [Tooltip("Nur fuer den Offline-Modus: welches Regelwerk die lokale Partie benutzt. Im Netzbetrieb gibt der Server es vor, dieses Feld ist dort wirkungslos.")]
        [SerializeField] private WeaponSetId devWeaponSet;

        [Tooltip("Nur fuer den Offline-Modus: spielen die Gegner selbst mit (KI), statt regungslos herumzustehen? Aus entspricht dem bisherigen Verhalten -- der Anfuehrer der Gegnerbasis wartet dann auf eine Steuerung, die es offline nicht gibt. Im Netzbetrieb wirkungslos, dort entscheidet die Lobby.")]
        [SerializeField] private bool devBotOpponents = true;

        [Tooltip("Nur fuer den Offline-Modus: wie viele gegnerische Basen es gibt (1-3). Der Spieler an diesem Geraet ist immer Basis 1.")]
        [Range(1, 3)]
        [SerializeField] private int devOpponentCount = 1;

        /// <summary>
        /// Start at -1 so that tick 0 and second 0 count as changed and the first started frame
        /// draws the minimap and clock.
        /// </summary>
        private int _lastMinimapTick = -1;
        private int _lastTimeSecond = -1;

        /// <summary>
        /// World ring buffer indexed by tick % 1024: slot t holds the world after tick t, and its
        /// predecessor is slot (t + 1023) % 1024. This array and the intent buffer below are handed
        /// by reference to NetworkedGameSession, so it sees every write made here.
        /// </summary>
        private readonly World[] _stateData = new World[1024];
        private readonly Intent[] _inputData = new Intent[1024];

        private TickDriver _tickDriver;
        private IGameSession _session;
        private System.Numerics.Vector3 _minimapCenter;
        private IntentBuilder _intentBuilder;

        /// <summary>
        /// Stays 0 until Init assigns the real id, and LateUpdate treats 0 as not yet initialised.
        /// </summary>
        private int _localPlayerId;

        private bool _started;

        private void Awake()
        {
            // Created in Awake because Start may already call BeginNetworkedSession, which passes
            // this driver to the session.
            _tickDriver = new TickDriver(tickRate);
            _tickDriver.OnTick += OnTick;
            _tickDriver.PostTick += PostTick;

            hud.connectButtonClick.AddListener(Connect);

            _intentBuilder = new IntentBuilder();
            endScreen.onQuit.AddListener(Quit);
        }

        private void Start()
        {
            // When connection info is already present, the networked session starts right away;
            // otherwise it waits for Connect or StartLocalGame.
            if (_connectionInfoProvider.GetGameServerInfo() != null)
                BeginNetworkedSession();

            // Unity's object-to-bool test is false while no PlayerInput is assigned, so the
            // controller waits for a device to connect and opens input for it.
            if (!_inputHandler.PlayerInput)
            {
                _inputHandler.OnInputConnected += OnInputConnectedNetworked;
                _inputHandler.SetAcceptInput(true);
            }
            else
            {
                hud.HideDebugUi();
            }
        }

        private void OnInputConnectedLocal()
        {
            hud.ShowStartButton(true);
            hud.ShowInputDeviceText(false);
        }

        private void OnInputConnectedLegacy()
        {
            hud.ShowIpPortInput(true);
            hud.ShowInputDeviceText(false);
        }

        private void OnInputConnectedNetworked()
        {
            hud.ShowInputDeviceText(false);
        }

        private void Update()
        {
            // Polling comes before the tick update, so anything Poll delivers this frame is in
            // place before the ticks that the update runs.
            _networkManager.Poll();
            _tickDriver.Update(Time.deltaTime);
        }

        private void LateUpdate()
        {
            // The HUD stays untouched until Init has set the player id and Started has fired, and
            // it freezes once GameOver clears _started.
            if (_localPlayerId == 0 || !_started)
                return;

            // Aktueller Weltzustand für die meisten HUD-Abfragen
            World current = _stateData[(_tickDriver.CurrentTick + 0b11_1111_1111) % 1024];

            // The slot read above lies one behind CurrentTick, e.g. CurrentTick 1024 reads slot
            // 1023 and CurrentTick 5 reads slot 4; adding 1023 instead of subtracting 1 keeps the
            // index non-negative at tick 0.
            BaseState localPlayerBase = new BaseState();
            current.GetBaseById((byte)_localPlayerId, ref localPlayerBase);
            ingameHud.SetBuildOrder(localPlayerBase._boxOrderType, current._weaponSet.GetReward(localPlayerBase._boxOrderType));

            // An active index of -1 means no hellmet is selected, so the else branch drops camera
            // tracking and centres the minimap on the base house.
            if (localPlayerBase._activeHellmetIndex != -1)
            {
                byte currentHellmetId = localPlayerBase._hellmetIds[localPlayerBase._activeHellmetIndex];
                HellmetState currentHellmet = new HellmetState();
                current.GetHellmetById(currentHellmetId, ref currentHellmet);
                ingameHud.SetAmmo(currentHellmet._ammo);
                ingameHud.SetHealth(currentHellmet._health);
                CameraManager.Instance.SetObservingHellmet(currentHellmetId, currentHellmet._vehicleId != 0);

                int?[] percentages = new int?[4];
                WeaponType[] currentWeaponTypes = new WeaponType[4];
                bool[] isSuperHellmet = new bool[4];
                HellmetState hellmet = new HellmetState();
                for (int i = 0; i < localPlayerBase._hellmetIds.Length; ++i)
                {
                    // A hellmet id that doesn't resolve (lookup returns -1) leaves its HUD slot
                    // null, which marks that slot as empty.
                    if (current.GetHellmetById(localPlayerBase._hellmetIds[i], ref hellmet) == -1)
                    {
                        percentages[i] = null;
                        continue;
                    }

                    // Integer percent that truncates: 37 of 50 health gives 74, and 1 of 3 gives
                    // 33.
                    percentages[i] = hellmet._health * 100 / hellmet._maxHealth;
                    currentWeaponTypes[i] = hellmet._weaponType;
                    isSuperHellmet[i] = hellmet._isSuper;
                }
                ingameHud.SetState(percentages, localPlayerBase._activeHellmetIndex, currentWeaponTypes, isSuperHellmet);
                _minimapCenter = currentHellmet._position;
            }
            else
            {
                CameraManager.Instance.SetObservingHellmet(null, false);
                // The base house has a 2D position, so its x maps to X and its y to Z, with height
                // 0.
                _minimapCenter = new System.Numerics.Vector3(localPlayerBase._baseHousePosition._x, 0f, localPlayerBase._baseHousePosition._y);
                ingameHud.SetState(new int?[4], -1);
            }

            // Several frames can show the same tick, and the minimap is drawn at most once per
            // tick.
            if (_tickDriver.CurrentTick != _lastMinimapTick)
            {
                _lastMinimapTick = _tickDriver.CurrentTick;
                ingameHud.RenderMinimap(current, _minimapCenter);
            }

            // Restzeit-Anzeige. Sekunden-Raster reicht für MM:SS,
            // daher nur einmal pro Sekunde formatieren, auch wenn ein Frame den vollen Tick überspringt.
            if (_tickDriver.CurrentTick / tickRate != _lastTimeSecond)
            {
                _lastTimeSecond = _tickDriver.CurrentTick / tickRate;
                int remainingTicks = current.GetRemainingTicks();
                // int.MaxValue means the match has no running clock, so dashes are shown instead
                // of a time.
                if (remainingTicks == int.MaxValue)
                    ingameHud.SetTime("--:--");
                else
                {
                    // For example, 8000 remaining ticks at 64 ticks per second give 125 seconds,
                    // which shows as 02:05.
                    int remainingSeconds = remainingTicks / tickRate;
                    int minutes = remainingSeconds / 60;
                    int seconds = remainingSeconds % 60;
                    ingameHud.SetTime(minutes.ToString("00") + ":" + seconds.ToString("00"));
                }
            }
        }

        /// <summary>
        /// async void lets this method serve as a UnityEvent and C# event listener; a failed lobby
        /// leave is only logged, so the scene change still happens.
        /// </summary>
        private async void Quit()
        {
            try { await _matchFlow.LeaveAsync(); }
            catch (Exception e) { Debug.LogWarning($"[GameSession] Lobby konnte nicht verlassen werden: {e.Message}"); }
            ReturnToMainMenuScene();
        }

        private void ReturnToMainMenuScene()
        {
            worldRenderer.UnloadMapVisuals();

            // The additive load keeps GameScene loaded until the async unload on the next line
            // removes it.
            SceneManager.LoadScene("MainMenu", LoadSceneMode.Additive);
            SceneManager.UnloadSceneAsync("GameScene");
        }

        /// <summary>
        /// Subscribed to IntentBuilder.MenuPressed in Init, and ignored before start and after game
        /// over; focus moves only when the toggle opened the menu.
        /// </summary>
        private void OnMenuPressed()
        {
            if (!_started)
                return;

            ingameHud.PauseMenu.Toggle();

            if (ingameHud.PauseMenu.IsOpen)
                ingameHud.PauseMenu.FocusDefault();
        }

        // Pause menu toggled: stop gameplay input while it's up, restore it on close.
        private void OnPauseMenuOpenChanged(bool isOpen)
        {
            _intentBuilder.InputLocked = isOpen;
        }

        /// <summary>
        /// Undoes the subscriptions made in Awake, Start and Init. The HUD null check relies on
        /// Unity's destroyed-object comparison, because the HUD may already be gone during
        /// teardown.
        /// </summary>
        private void OnDestroy()
        {
            _tickDriver.OnTick -= OnTick;
            _tickDriver.PostTick -= PostTick;

            _intentBuilder.MenuPressed -= OnMenuPressed;
            _intentBuilder.UnregisterEvents();

            if (ingameHud != null && ingameHud.PauseMenu != null)
            {
                ingameHud.PauseMenu.OpenStateChanged -= OnPauseMenuOpenChanged;
                ingameHud.PauseMenu.LeaveConfirmed -= Quit;
            }

            _inputHandler.OnInputConnected -= OnInputConnectedNetworked;

            hud.connectButtonClick.RemoveListener(Connect);

            _networkManager.Disconnect();
            endScreen.onQuit.RemoveListener(Quit);
        }

        public void StartGame()
        {
            _networkManager.SendToServer(new StartGameMessage());
        }

        /// <summary>
        /// Expects exactly one colon with a numeric port, e.g. "host:7777" gives Ip "host" and Port
        /// 7777. Anything else, including an IPv6 literal with several colons, is logged and
        /// ignored. The stored info is what BeginNetworkedSession's session later reads from the
        /// provider.
        /// </summary>
        public void Connect(string ipPort)
        {
            Debug.Log("Connecting to " + ipPort);

            // Save for later
            string[] splitIpPort = ipPort.Split(':');
            if (splitIpPort.Length != 2 || !int.TryParse(splitIpPort[1], out int port))
            {
                Debug.LogWarning("Expected IP:Port, got " + ipPort);
                return;
            }
            _connectionInfoProvider.SetGameServerInfo(new()
            {
                Ip = splitIpPort[0],
                Port = port
            });

            // BTN: Attempt to connect to the specified IP:Port from input field
            BeginNetworkedSession();
        }

        /// <summary>
        /// The offline match uses the inspector's debug settings. LocalGameSession.Begin raises
        /// WorldInitialized and Started synchronously, so AttachSession must run before it.
        /// </summary>
        public void StartLocalGame()
        {
            hud.ShowStartButton(false);

            var session = new LocalGameSession(devMapName, devWeaponSet, devOpponentCount, devBotOpponents);
            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// The networked session shares the tick driver and both ring buffers with this controller.
        /// HelloReceived switches the HUD to the start button, whose StartGame sends
        /// StartGameMessage.
        /// </summary>
        private void BeginNetworkedSession()
        {
            var session = new NetworkedGameSession(_networkManager, _connectionInfoProvider,
                _tickDriver, _stateData, _inputData, worldRenderer);
            session.HelloReceived += OnHelloReceived;
            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// Handlers are attached before Begin is called; attaching them afterwards would miss
        /// events that a session raises synchronously inside Begin.
        /// </summary>
        private void AttachSession(IGameSession session)
        {
            _session = session;
            session.WorldInitialized += Init;
            session.Started += OnStarted;
            session.GameOver += OnGameOver;
        }

        private void OnGameOver(MatchResult result)
        {
            // Whatever reached the client's ring buffer but was never rendered -- for
            // the networked session that may include the definitive end-state of the
            // match's final tick; for the local one there is nothing left to flush.
            World finalWorld = _session.FlushFinalState();
            // Null when nothing is left to flush, which is always the case for the local session.
            if (finalWorld != null)
                worldRenderer.ApplyWorld(finalWorld);

            // No further ticks once the result is up.
            _tickDriver.SetRunning(false);
            // Clearing _started also stops LateUpdate's HUD updates and makes the pause menu
            // ignore the menu button.
            _started = false;

            endScreen.ShowResult(result, _localPlayerId);
        }

        private void OnHelloReceived() => hud.SwitchToStartButton();

        private void OnStarted()
        {
            _tickDriver.SetRunning(true);
            _started = true;
            // The Player action map is enabled only here, so gameplay input waits for the match to
            // start; passing false makes a missing map return null instead of throwing.
            _inputHandler.PlayerInput.actions.FindActionMap("Player", false)?.Enable();
        }

        /// <summary>
        /// Every ring slot gets its own Clone, so the in-place CopyFrom in OnTick never writes into
        /// a shared world. Input slots are marked with tick -1 as not yet filled. Player ids start
        /// at 1, so player 2 takes colors[1].
        /// </summary>
        private void Init(World world, int playerId)
        {
            _localPlayerId = playerId;
            MatchData.Instance.LocalBaseId = (byte)playerId;

            for (int i = 0; i < _stateData.Length; ++i)
            {
                _stateData[i] = world.Clone();
                _inputData[i] = new Intent { _tick = -1 };
            }

            worldRenderer.Init(world, _session.MapName);

            ingameHud.BuildMinimap(world);
            worldRenderer.ApplyWorld(world);
            ingameHud.Init(MatchData.Instance.colors[playerId - 1],
                new int?[] { 100, 100, null, null },
                0);
            ingameHud.BuildWheel.SetWeaponSet(world._weaponSet);
            // The IntentBuilder receives the build wheel only after the wheel has been given this
            // match's weapon set.
            _intentBuilder.Init(_inputHandler.PlayerInput, _localPlayerId, ingameHud.BuildWheel);
            _intentBuilder.MenuPressed += OnMenuPressed;
            ingameHud.PauseMenu.OpenStateChanged += OnPauseMenuOpenChanged;
            // Leaving from the pause menu takes the same path as the end screen's quit.
            ingameHud.PauseMenu.LeaveConfirmed += Quit;
        }

        /// <summary>
        /// For each tick, e.g. 1024: the previous world in slot 1023 is copied into slot 0, local
        /// input is read against it, the session steps it, and the intent is stored in the same
        /// slot before rendering.
        /// </summary>
        public void OnTick(int tick, float deltaTime)
        {
            _session.PreTick(tick);

            World oldState = _stateData[(tick + 0b11_1111_1111) % 1024];
            World newState = _stateData[tick % 1024];

            // CopyFrom writes into the slot's existing World rather than allocating a new one each
            // tick.
            newState.CopyFrom(oldState, tick);
            Intent playerInput = _intentBuilder.CollectInput(newState, cam);

            _session.DoStep(newState, playerInput);

            _inputData[tick % 1024] = playerInput;

            worldRenderer.ApplyWorld(newState);

            // Local events effects spawn
            worldRenderer.ExecuteOwnEvents(newState, _localPlayerId);
        }

        public void PostTick(int tick, float deltaTime)
        {
            _session.PostTick(tick);
        }
    }
}
