using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.UI.Screens;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Hellmets.Game
{
    /// <summary>
    /// Builds the local player's Intent for one tick from the "Player" actions, relative to the
    /// camera. Presses are latched until the next tick, so a short tap between two ticks still counts.
    /// </summary>
    public class IntentBuilder
    {
        private InputAction _move;
        private InputAction _look;
        private InputAction _fire;
        private InputAction _switchHellmet;
        private InputAction _interact;
        private InputAction _buildOrder;
        private InputAction _menu;
        private BuildWheel _buildWheel;
        private int _playerId;

        private bool _firePressed;
        private bool _switchHellmetPressed;
        private bool _interactPressed;
        private bool _buildOrderPressed;

        /// <summary>
        /// While true (pause menu open) every intent carries no input; the menu action still works.
        /// </summary>
        public bool InputLocked { get; set; }

        public event Action MenuPressed;

        public void Init(PlayerInput playerInput, int localPlayerId, BuildWheel buildWheel)
        {
            UnregisterEvents();
            _playerId = localPlayerId;
            _buildWheel = buildWheel;

            InputActionMap map = playerInput.actions.FindActionMap("Player", true);
            _move = map.FindAction("Move");
            _look = map.FindAction("Look");
            _fire = map.FindAction("Fire");
            _switchHellmet = map.FindAction("SwitchHellmet");
            _interact = map.FindAction("Interact");
            _buildOrder = map.FindAction("BuildOrder");
            _menu = map.FindAction("Menu");

            _fire.performed += OnFire;
            _switchHellmet.performed += OnSwitchHellmet;
            _interact.performed += OnInteract;
            _buildOrder.performed += OnBuildOrder;
            _menu.performed += OnMenu;
        }

        /// <summary>
        /// Detaches the action callbacks; safe before Init and when called twice.
        /// </summary>
        public void UnregisterEvents()
        {
            if (_menu == null)
                return;
            _fire.performed -= OnFire;
            _switchHellmet.performed -= OnSwitchHellmet;
            _interact.performed -= OnInteract;
            _buildOrder.performed -= OnBuildOrder;
            _menu.performed -= OnMenu;
            _menu = null;
        }

        private void OnFire(InputAction.CallbackContext context) => _firePressed = true;
        private void OnSwitchHellmet(InputAction.CallbackContext context) => _switchHellmetPressed = true;
        private void OnInteract(InputAction.CallbackContext context) => _interactPressed = true;
        private void OnBuildOrder(InputAction.CallbackContext context) => _buildOrderPressed = true;
        private void OnMenu(InputAction.CallbackContext context) => MenuPressed?.Invoke();

        public Intent CollectInput(World world, Camera cam)
        {
            var intent = new Intent { _tick = world._tick, _playerId = (byte)_playerId };

            // Presses made while locked are dropped, so closing the menu fires nothing.
            bool locked = InputLocked || _move == null;
            bool firePressed = _firePressed, switchPressed = _switchHellmetPressed;
            bool interactPressed = _interactPressed, buildOrderPressed = _buildOrderPressed;
            _firePressed = _switchHellmetPressed = _interactPressed = _buildOrderPressed = false;
            if (locked)
                return intent;

            intent._move = ToWorld(_move.ReadValue<Vector2>(), cam);
            intent._aim = ToWorld(_look.ReadValue<Vector2>(), cam);
            // Without a look input the hellmet faces where it walks.
            if (intent._aim == System.Numerics.Vector2.Zero)
                intent._aim = intent._move;
            intent._fire = firePressed || _fire.IsPressed();
            intent._switchHellmet = switchPressed;
            intent._interact = interactPressed;

            if (buildOrderPressed && _buildWheel != null)
            {
                _buildWheel.SelectNext();
                intent._setBoxOrder = true;
                intent._boxOrder = _buildWheel.Selected;
            }
            return intent;
        }

        /// <summary>
        /// Stick input (x right, y up) to a world xz direction of length at most 1: y follows the
        /// camera's forward flattened onto the ground, or +Z without a camera.
        /// </summary>
        private static System.Numerics.Vector2 ToWorld(Vector2 input, Camera cam)
        {
            if (input.sqrMagnitude < 0.0001f)
                return System.Numerics.Vector2.Zero;

            var forward = new System.Numerics.Vector2(0f, 1f);
            if (cam != null)
            {
                Vector3 camForward = cam.transform.forward;
                // A camera looking straight down takes its up vector as forward.
                if (camForward.x * camForward.x + camForward.z * camForward.z < 0.0001f)
                    camForward = cam.transform.rotation * Vector3.up;
                forward = System.Numerics.Vector2.Normalize(new System.Numerics.Vector2(camForward.x, camForward.z));
            }

            var right = new System.Numerics.Vector2(forward.Y, -forward.X);
            System.Numerics.Vector2 direction = right * input.x + forward * input.y;
            return direction.LengthSquared() > 1f ? System.Numerics.Vector2.Normalize(direction) : direction;
        }
    }
}
