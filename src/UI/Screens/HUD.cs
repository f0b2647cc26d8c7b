using Hellmets.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// Pre-match overlay: device prompt, direct connect to a game server by IP:port, and the start
    /// button (local match until a server greets the client, then the server's match).
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class HUD : MonoBehaviour
    {
        [SerializeField] private GameSessionController sessionController;

        [SerializeField] private string defaultIpPort = "127.0.0.1:7777";

        /// <summary>
        /// Raised by the connect button with the field's "ip:port".
        /// </summary>
        public UnityEvent<string> connectButtonClick = new UnityEvent<string>();

        private Label _inputDeviceLabel;
        private VisualElement _ipPortRow;
        private TextField _ipPortField;
        private Button _startButton;
        private bool _serverReady;

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            var panel = root.AddBox("hud");

            _inputDeviceLabel = panel.AddLabel("hud-device-prompt", "Taste druecken, um ein Eingabegeraet zu verbinden");

            _ipPortRow = panel.AddBox("hud-ip-port");
            _ipPortField = new TextField { name = "ip-port", label = "IP:Port", value = defaultIpPort };
            _ipPortRow.Add(_ipPortField);
            _ipPortRow.Add(new Button(() => connectButtonClick.Invoke(_ipPortField.value)) { text = "Verbinden" });

            _startButton = new Button(OnStartClicked) { text = "Start" };
            panel.Add(_startButton);
        }

        private void OnStartClicked()
        {
            if (_serverReady)
                sessionController.StartGame();
            else
                sessionController.StartLocalGame();
        }

        public void HideDebugUi()
        {
            ShowInputDeviceText(false);
            ShowIpPortInput(false);
        }

        public void ShowStartButton(bool show) => _startButton.SetVisible(show);

        public void ShowInputDeviceText(bool show) => _inputDeviceLabel.SetVisible(show);

        public void ShowIpPortInput(bool show) => _ipPortRow.SetVisible(show);

        /// <summary>
        /// A server has greeted the client: Start now asks it to begin the match.
        /// </summary>
        public void SwitchToStartButton()
        {
            _serverReady = true;
            ShowIpPortInput(false);
            ShowStartButton(true);
        }
    }
}
