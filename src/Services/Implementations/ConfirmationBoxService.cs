/*
 * Passes confirmation dialog requests to a view that is registered at runtime through SetView,
 * with header, text, severity, callbacks and button labels unchanged. With no view, Show logs a
 * warning and drops the request, and the other members behave as if no dialog were open.
 */
using Hellmets.Services.Interfaces;
using UnityEngine;

namespace Hellmets.Services.Implementations
{
    public class ConfirmationBoxService : IConfirmationBox
    {
        private IConfirmationBoxView _view;

        public void SetView(IConfirmationBoxView view)
        {
            _view = view;
        }

        public void Show(string header, string text, ConfirmationSeverity severity = ConfirmationSeverity.Info,
            System.Action onConfirm = null, System.Action onCancel = null, string confirmLabel = "OK", string cancelLabel = "CANCEL")
        {
            if (_view == null)
            {
                Debug.LogWarning("ConfirmationBox: keine View registriert (ConfirmationBoxController fehlt in der Boot-Szene?), Anfrage wird verworfen.");
                return;
            }
            _view.Display(header, text, severity, onConfirm, onCancel, confirmLabel, cancelLabel);
        }

        public void Hide()
        {
            _view?.Hide();
        }

        public bool IsVisible => _view != null && _view.IsVisible;

        /// <summary>
        /// Returns false without a view; otherwise the view decides whether a cancel applies.
        /// </summary>
        public bool TryCancel()
            => _view != null && _view.TryCancel();
    }
}
