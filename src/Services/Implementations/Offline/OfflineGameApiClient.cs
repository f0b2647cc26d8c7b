/*
 * Emulates the game API from OfflineState without any network access. Init marks the client ready
 * and queues OnConnectedToServices. GetInitPlayerData builds a player snapshot from the state and
 * queues OnPlayerDataLoaded. SetSkin writes a checked skin back to the state. Both events are
 * handed to UnityMainThread.Post instead of being raised inside the call, and every returned task
 * is already complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineGameApiClient : IGameApiClient
    {
        private readonly OfflineState _state;
        private bool _initialized;

        public event Action OnConnectedToServices;
        public event Action<InitPlayerData> OnPlayerDataLoaded;

        public OfflineGameApiClient(OfflineState state)
        {
            _state = state;
        }

        public bool IsInitialized => _initialized;

        public Task Init()
        {
            // A repeated Init does nothing, so OnConnectedToServices is queued once until Stop
            // clears the flag again.
            if (_initialized)
                return Task.CompletedTask;
            _initialized = true;
            UnityMainThread.Post(() => OnConnectedToServices?.Invoke());
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            _initialized = false;
            return Task.CompletedTask;
        }

        public Task GetInitPlayerData()
        {
            // AvailableSkins is a new list built from OwnedSkins, so a later purchase does not
            // change a snapshot that was already delivered; the single offline map is fixed.
            var data = new InitPlayerData
            {
                WonGames = 0,
                PlayerName = _state.PlayerName,
                AvailableSkins = _state.OwnedSkins.ToList(),
                CurrentSkin = _state.CurrentSkin,
                Balance = _state.Balance,
                AvailableMaps = new List<MapInfoDto>
                {
                    new MapInfoDto { Name = "Prototype", DisplayName = "Prototype (Offline)" }
                }
            };

            UnityMainThread.Post(() => OnPlayerDataLoaded?.Invoke(data));
            return Task.CompletedTask;
        }

        public Task<SkinDataDto> SetSkin(SkinDataDto skinData)
        {
            // Any slot that is empty, whitespace or not in OwnedSkins falls back to Hellmet. With
            // Prototype owned, Face = Prototype stays, Face = Gold becomes Hellmet, and a null
            // skinData sets every slot to Hellmet.
            string Allowed(string requested) => string.IsNullOrWhiteSpace(requested) || !_state.OwnedSkins.Contains(requested) ? "Hellmet" : requested;

            _state.CurrentSkin = new SkinDataDto
            {
                Helmet = Allowed(skinData?.Helmet),
                Face = Allowed(skinData?.Face),
                Body = Allowed(skinData?.Body),
                Legs = Allowed(skinData?.Legs),
                Platform = Allowed(skinData?.Platform)
            };
            return Task.FromResult(_state.CurrentSkin);
        }
    }
}
