using System;
using UnityEngine.InputSystem;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The local player's input; PlayerInput stays unset until a device joins while input is accepted.
    /// </summary>
    public interface IInputHandler
    {
        PlayerInput PlayerInput { get; }
        event Action OnInputConnected;
        void SetAcceptInput(bool accept);
    }
}
