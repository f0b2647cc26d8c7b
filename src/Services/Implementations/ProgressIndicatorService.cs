/*
 * Counts open progress requests so that nested callers share one indicator on a view set through
 * SetView. Each Show adds one and each Hide removes one, and the view is hidden only when the
 * count returns to zero.
 */
using Hellmets.Services.Interfaces;
using UnityEngine;

namespace Hellmets.Services.Implementations
{
    public class ProgressIndicatorService : IProgressIndicator
    {
        private IProgressIndicatorView _view;
        private int _activeCount;

        public void SetView(IProgressIndicatorView view)
        {
            _view = view;
        }

        public void Show(string message = null)
        {
            // The request is counted even without a view, so the caller's later Hide stays
            // balanced.
            _activeCount++;
            if (_view == null)
            {
                Debug.LogWarning("ProgressIndicator: keine View registriert (ProgressIndicatorController fehlt in der Boot-Szene?), Anfrage wird verworfen.");
                return;
            }
            _view.Display(message);
        }

        public void SetMessage(string message)
        {
            if (_activeCount == 0)
            {
                return;
            }
            _view?.Display(message);
        }

        public void Hide()
        {
            if (_activeCount == 0)
            {
                return;
            }
            // For example, Show, Show, Hide leaves the indicator up; a second Hide hides it, and a
            // third is ignored.
            _activeCount--;
            if (_activeCount == 0)
            {
                _view?.Hide();
            }
        }
    }
}
