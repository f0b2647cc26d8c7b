using Hellmets.Services.Interfaces;
using System;
using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// In-match menu: resume, or leave the match after a confirmation.
    /// </summary>
    public class PauseMenu
    {
        private readonly VisualElement _root;
        private readonly Button _resumeButton;
        private readonly IConfirmationBox _confirmationBox;

        public PauseMenu(VisualElement parent, IConfirmationBox confirmationBox)
        {
            _confirmationBox = confirmationBox;
            _root = parent.AddBox("pause-menu");
            _root.AddLabel("panel-header", "Pause");
            // Resume only toggles. Because the button is visible only while the menu is open, this
            // always closes it.
            _resumeButton = new Button(Toggle) { text = "Weiter" };
            _root.Add(_resumeButton);
            _root.Add(new Button(OnLeaveClicked) { text = "Spiel verlassen" });
            // Starts hidden, which matches IsOpen being false.
            _root.SetVisible(false);
        }

        public bool IsOpen { get; private set; }

        public event Action<bool> OpenStateChanged;

        /// <summary>
        /// Raised once the player has confirmed leaving the match.
        /// </summary>
        public event Action LeaveConfirmed;

        public void Toggle()
        {
            IsOpen = !IsOpen;
            _root.SetVisible(IsOpen);
            // Raised on every toggle with the new state.
            OpenStateChanged?.Invoke(IsOpen);
        }

        public void FocusDefault() => _resumeButton.Focus();

        private void OnLeaveClicked()
        {
            // Confirming raises LeaveConfirmed, and cancelling refocuses the resume button.
            // Neither choice closes the menu here.
            _confirmationBox.Show("Spiel verlassen", "Willst du die laufende Partie wirklich verlassen?",
                ConfirmationSeverity.Warning, () => LeaveConfirmed?.Invoke(), FocusDefault, "Verlassen", "Abbrechen");
        }
    }
}
