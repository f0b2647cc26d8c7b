using System;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The scene dialog that shows a confirmation request.
    /// </summary>
    public interface IConfirmationBoxView
    {
        void Display(string header, string text, ConfirmationSeverity severity,
            Action onConfirm, Action onCancel, string confirmLabel, string cancelLabel);
        void Hide();
        bool IsVisible { get; }
        bool TryCancel();
    }
}
