using Hellmets.Services.Interfaces;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Hellmets.Boot
{
    /// <summary>
    /// Binds the first device that presses a button to a PlayerInput with the "PlayerControls"
    /// actions; the PlayerInput outlives scene changes.
    /// </summary>
    public class InputHandler : IInputHandler
    {
        private IDisposable _pressListener;

        public PlayerInput PlayerInput { get; private set; }

        public event Action OnInputConnected;

        /// <summary>
        /// True waits for the next button press (once); false stops waiting.
        /// </summary>
        public void SetAcceptInput(bool accept)
        {
            _pressListener?.Dispose();
            _pressListener = accept ? InputSystem.onAnyButtonPress.CallOnce(_ => Connect()) : null;
        }

        private void Connect()
        {
            _pressListener = null;

            var playerInputObject = new GameObject("PlayerInput");
            UnityEngine.Object.DontDestroyOnLoad(playerInputObject);
            PlayerInput = playerInputObject.AddComponent<PlayerInput>();
            PlayerInput.actions = Resources.Load<InputActionAsset>("PlayerControls");

            OnInputConnected?.Invoke();
        }
    }
}
