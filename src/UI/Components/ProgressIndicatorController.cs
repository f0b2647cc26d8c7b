using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Hellmets.UI.Components
{
    // Self-contained busy overlay (dimmer + spinner + optional message). Lives with the
    // document it owns; registers itself with the progress indicator service at Awake and
    // clears the registration on destroy. The backdrop swallows navigation events while
    // the indicator is active.
    [RequireComponent(typeof(UIDocument))]
    public class ProgressIndicatorController : MonoBehaviour, IProgressIndicatorView
    {
        [Inject]
        private IProgressIndicator _progressIndicator;

        private VisualElement _backdrop;
        private VisualElement _spinner;
        private Label _messageLabel;
        private IVisualElementScheduledItem _spinAnimation;
        private float _spinAngle;
        private bool _built;

        private void Awake()
        {
            _progressIndicator.SetView(this);
        }

        private void OnDestroy()
        {
            _progressIndicator?.SetView(null);
        }

        private void EnsureBuilt()
        {
            if (_built)
                return;

            BuildTree();
            _built = true;
        }

        private void BuildTree()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;

            _backdrop = new VisualElement();
            _backdrop.AddToClassList("uiBlock");
            _backdrop.style.alignItems = Align.Center;
            _backdrop.style.justifyContent = Justify.Center;
            // Must be focusable so it can take focus and receive navigation events.
            _backdrop.focusable = true;

            // Absorb move, submit and cancel navigation events while the indicator is up.
            _backdrop.RegisterCallback<NavigationMoveEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            _backdrop.RegisterCallback<NavigationSubmitEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            _backdrop.RegisterCallback<NavigationCancelEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            root.Add(_backdrop);

            var indicator = new VisualElement();
            indicator.style.alignItems = Align.Center;
            _backdrop.Add(indicator);

            _spinner = new VisualElement();
            _spinner.AddToClassList("progress-spinner");
            indicator.Add(_spinner);

            _messageLabel = new Label();
            _messageLabel.AddToClassList("progress-label");
            indicator.Add(_messageLabel);

            // 6 degrees every 16 ms is about 375 degrees per second, just under one turn per
            // second. The modulo keeps the angle in 0..360.
            _spinAnimation = _spinner.schedule.Execute(() =>
            {
                _spinAngle = (_spinAngle + 6f) % 360f;
                _spinner.style.rotate = new StyleRotate(new Rotate(_spinAngle));
            }).Every(16);
            // Stays paused until Display so a hidden spinner does no work.
            _spinAnimation.Pause();
        }

        private VisualElement _focusBeforeShow;

        public void Display(string message)
        {
            EnsureBuilt();

            // A null or empty message hides the label entirely.
            var showMessage = !string.IsNullOrEmpty(message);
            _messageLabel.style.display = showMessage ? DisplayStyle.Flex : DisplayStyle.None;
            _messageLabel.text = message;

            // Snapshot first so Hide can put focus back where the player had it. A Display while
            // already shown finds the backdrop focused and keeps the earlier snapshot.
            var focused = _backdrop.panel?.focusController?.focusedElement as VisualElement;
            if (focused != _backdrop)
                _focusBeforeShow = focused;
            _backdrop.style.display = DisplayStyle.Flex;
            _spinAnimation.Resume();

            // Hand focus to the backdrop on the next scheduler tick so navigation events
            // reach its handlers. Skip the focus move if the backdrop is hidden by then.
            _backdrop.schedule.Execute(() =>
            {
                // The inline style, as the resolved one lags until the next layout pass.
                if (_backdrop.style.display == DisplayStyle.None)
                    return;
                _backdrop.Focus();
            });
        }

        public void Hide()
        {
            if (!_built)
                return;
            _backdrop.style.display = DisplayStyle.None;
            // The angle is kept, so the next Display resumes from where the spinner stopped.
            _spinAnimation.Pause();

            // Restore focus to whatever was focused before the indicator showed up, if it
            // is still attached to a panel and enabled. Clear the snapshot in either case so
            // a second Hide can't re-restore stale focus.
            if (_focusBeforeShow?.panel != null && _focusBeforeShow.enabledInHierarchy)
                _focusBeforeShow.Focus();
            _focusBeforeShow = null;
        }
    }
}
