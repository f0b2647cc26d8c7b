/*
 * Implements the match flow for offline play, where there is nothing to connect to. It reports no
 * host, no lobby and no Steam, hands out no pending invite and an empty lobby list, and completes
 * team changes and leaving at once as no-ops.
 */
using System;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineMatchFlow : IMatchFlow
    {
        public bool IsHost => false;
        public bool IsInLobby => false;
        public bool IsSteamAvailable => false;

        public event Action<LobbyStateDto> OnLobbyStateChanged;
        public event Action OnHostStarted;
        public event Action<GameServerInfo> OnGameAllocated;
        public event Action OnLobbyClosed;
        public event Action<string> OnMatchFailed;
        public event Action<Guid> OnInviteAccepted;

        public string LocalDisplayName => "Offline";
        /// <summary>
        /// Always returns false with an empty Guid, so no invite is ever taken.
        /// </summary>
        public bool TryTakePendingInvite(out Guid lobbyId) { lobbyId = default; return false; }

        /// <summary>
        /// Hosting, joining and starting throw InvalidOperationException at the call rather than
        /// returning a faulted task; each message names the missing Steam or GameApi service.
        /// </summary>
        public Task HostAsync(string mapName, int maxPlayers, bool isPrivate, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount)
            => throw new InvalidOperationException("Offline-Modus: Hosten ist ohne Steam/GameApi nicht verfuegbar.");
        public Task SetTeamAsync(byte team) => Task.CompletedTask;
        public Task SetBotTeamAsync(int botIndex, byte team) => Task.CompletedTask;
        public void OpenFriendsOverlay() { }
        public Task JoinAsync(Guid lobbyId)
            => throw new InvalidOperationException("Offline-Modus: Beitreten ist ohne Steam/GameApi nicht verfuegbar.");
        public Task LeaveAsync() => Task.CompletedTask;
        public Task StartAsync()
            => throw new InvalidOperationException("Offline-Modus: Partiestart ist ohne GameApi nicht verfuegbar.");
        public Task<LobbyListDto> GetLobbyListAsync()
            => Task.FromResult(new LobbyListDto());
    }
}
