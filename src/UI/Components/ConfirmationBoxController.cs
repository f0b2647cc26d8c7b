using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Hellmets.UI.Components
{
    // Self-contained confirmation dialog overlay. Lives with the document it owns;
    // registers itself with the confirmation box service at Awake and clears the
    // registration on destroy. Button actions come from the caller-supplied Action
    // delegates and labels.
    [RequireComponent(typeof(UIDocument))]
    public class ConfirmationBoxController : MonoBehaviour, IConfirmationBoxView
    {
        [Inject]
        private IConfirmationBox _confirmationBox;

        private VisualElement _backdrop;
        private Label _headerLabel;
        private Label _textLabel;
        private Button _confirmButton;
        private Button _cancelButton;

        private System.Action _pendingConfirm;
        private System.Action _pendingCancel;
        private bool _built;

        private void Awake()
        {
            _confirmationBox.SetView(this);
        }

        private void OnDestroy()
        {
            _confirmationBox?.SetView(null);
        }

        /// <summary>
        /// The tree is built lazily on the first Display. Hide before that returns early.
        /// </summary>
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
            root.Add(_backdrop);

            var panel = new VisualElement();
            panel.AddToClassList("panel");
            panel.AddToClassList("confirmation-panel");
            _backdrop.Add(panel);

            _headerLabel = new Label();
            _headerLabel.AddToClassList("panel-header");
            panel.Add(_headerLabel);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("confirmation-scroll");
            panel.Add(scroll);

            _textLabel = new Label();
            _textLabel.style.whiteSpace = WhiteSpace.Normal;
            scroll.Add(_textLabel);

            // Escape / gamepad-B cancel while the modal is open. TryCancel guards against
            // handling the cancel more than once in the same frame.
            _backdrop.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (!TryCancel())
                    return;
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            var footer = new VisualElement();
            footer.AddToClassList("panelFooter");
            panel.Add(footer);

            _cancelButton = new Button(OnCancelClicked);
            _cancelButton.AddToClassList("button-ghost");
            footer.Add(_cancelButton);

            _confirmButton = new Button(OnConfirmClicked);
            footer.Add(_confirmButton);
        }

        public void Display(string header, string text, ConfirmationSeverity severity,
            System.Action onConfirm, System.Action onCancel, string confirmLabel, string cancelLabel)
        {
            EnsureBuilt();

            _headerLabel.text = header;
            _textLabel.text = text;

            // Strip every severity class first so a reused header carries only the current one.
            _headerLabel.RemoveFromClassList("confirmation-header--info");
            _headerLabel.RemoveFromClassList("confirmation-header--warning");
            _headerLabel.RemoveFromClassList("confirmation-header--error");
            _headerLabel.AddToClassList(severity switch
            {
                ConfirmationSeverity.Warning => "confirmation-header--warning",
                ConfirmationSeverity.Error => "confirmation-header--error",
                _ => "confirmation-header--info"
            });

            _confirmButton.text = confirmLabel;
            // Danger styling is removed every time and re-added only for Error.
            _confirmButton.RemoveFromClassList("button-danger");
            if (severity == ConfirmationSeverity.Error)
                _confirmButton.AddToClassList("button-danger");

            // A null onCancel hides the cancel button. Escape still closes the dialog through
            // TryCancel but invokes nothing.
            var showCancel = onCancel != null;
            _cancelButton.style.display = showCancel ? DisplayStyle.Flex : DisplayStyle.None;
            _cancelButton.text = cancelLabel;

            _pendingConfirm = onConfirm;
            _pendingCancel = onCancel;

            _backdrop.style.display = DisplayStyle.Flex;
            // Focus confirm so a keyboard or gamepad submit lands on it.
            _confirmButton.Focus();
        }

        public void Hide()
        {
            if (!_built)
                return;
            _backdrop.style.display = DisplayStyle.None;
            _pendingConfirm = null;
            _pendingCancel = null;
        }

        /// <summary>
        /// Frame of the last handled cancel. Starts at -1, which never equals Time.frameCount.
        /// </summary>
        private int _cancelledInFrame = -1;

        public bool IsVisible => _built && _backdrop.style.display == DisplayStyle.Flex;

        public bool TryCancel()
        {
            // A repeat cancel in the same frame still reports "handled" so the caller stops the
            // event. Otherwise the dialog is already hidden, this returns false, and the event
            // propagates.
            if (_cancelledInFrame == Time.frameCount)
                return true;
            if (!IsVisible)
                return false;
            _cancelledInFrame = Time.frameCount;
            OnCancelClicked();
            return true;
        }

        private void OnConfirmClicked()
        {
            // Read the callback before Hide clears it. Invoking after Hide lets the callback open
            // a new dialog without that dialog being hidden straight away.
            var pending = _pendingConfirm;
            Hide();
            pending?.Invoke();
        }

        private void OnCancelClicked()
        {
            // Same order as confirm. With a null cancel callback this just closes the dialog.
            var pending = _pendingCancel;
            Hide();
            pending?.Invoke();
        }
    }
}
