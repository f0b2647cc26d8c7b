using System;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Asks the player to confirm or cancel through the registered view.
    /// </summary>
    public interface IConfirmationBox
    {
        void SetView(IConfirmationBoxView view);
        void Show(string header, string text, ConfirmationSeverity severity = ConfirmationSeverity.Info,
            Action onConfirm = null, Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL");
        void Hide();
        bool IsVisible { get; }
        bool TryCancel();
    }
}
