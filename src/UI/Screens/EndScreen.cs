using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Game;
using Hellmets.Networking.Sessions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// Result screen after the match: win, defeat or draw, the reason and every player's score.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class EndScreen : MonoBehaviour
    {
        /// <summary>
        /// Raised by the back-to-menu button.
        /// </summary>
        public UnityEvent onQuit = new UnityEvent();

        private VisualElement _panel;
        private Label _titleLabel;
        private Label _reasonLabel;
        private VisualElement _scores;

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _panel = root.AddBox("end-screen");
            _titleLabel = _panel.AddLabel("panel-header");
            _reasonLabel = _panel.AddLabel("end-reason");
            _scores = _panel.AddBox("end-scores");
            // The handler reads onQuit when clicked, so listeners added later are still called.
            _panel.Add(new Button(() => onQuit.Invoke()) { text = "Zum Hauptmenue" });
            // Stays hidden until ShowResult.
            _panel.SetVisible(false);
        }

        /// <summary>
        /// A win of an allied base counts as a win of the local player.
        /// </summary>
        public void ShowResult(MatchResult result, int localPlayerId)
        {
            MatchData matchData = MatchData.Instance;
            // Without MatchData, only an exact winner id counts as a win. The player id is cast to
            // byte, so ids above 255 wrap.
            bool won = matchData ? matchData.IsAlly(result.WinnerId, (byte)localPlayerId) : result.WinnerId == localPlayerId;
            // A draw takes precedence over the win check.
            _titleLabel.text = result.IsDraw ? "Unentschieden" : won ? "Sieg" : "Niederlage";
            // Reasons without a text here show their enum name.
            _reasonLabel.text = result.Reason switch
            {
                EndGameReason.TimeUp => "Die Zeit ist abgelaufen.",
                EndGameReason.LastBaseStanding => "Nur noch eine Basis steht.",
                EndGameReason.PlayersLeft => "Die anderen Spieler haben das Spiel verlassen.",
                _ => result.Reason.ToString()
            };

            // Clearing first keeps a repeated ShowResult from appending to the previous rows.
            _scores.Clear();
            foreach (PlayerScore score in result.Scores)
            {
                // Player ids are 1-based: id 3 reads PlayerData[2]. Ids outside 1..Count, or
                // missing player data, fall back to "Spieler n".
                string name = matchData && matchData.PlayerData != null && score.PlayerId >= 1 && score.PlayerId <= matchData.PlayerData.Count
                    ? matchData.PlayerData[score.PlayerId - 1].Name
                    : $"Spieler {score.PlayerId}";
                _scores.AddLabel("end-score-row", $"{name}: {score.Kills} Abschuesse, {score.Deaths} Tode");
            }
            _panel.SetVisible(true);
        }
    }
}
