using System;
using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Hosting, joining and starting a match through a lobby and the match backend.
    /// </summary>
    public interface IMatchFlow
    {
        bool IsHost { get; }
        bool IsInLobby { get; }
        bool IsSteamAvailable { get; }
        string LocalDisplayName { get; }

        event Action<LobbyStateDto> OnLobbyStateChanged;
        event Action OnHostStarted;
        event Action<GameServerInfo> OnGameAllocated;
        event Action OnLobbyClosed;
        event Action<string> OnMatchFailed;
        event Action<Guid> OnInviteAccepted;

        /// <summary>
        /// Hands out a pending invite's lobby id if one is waiting.
        /// </summary>
        bool TryTakePendingInvite(out Guid lobbyId);
        void OpenFriendsOverlay();
        Task HostAsync(string mapName, int maxPlayers, bool isPrivate, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount);
        /// <summary>
        /// Lobby ids here are Guids, unlike the ulong platform lobby ids of ILobbyService.
        /// </summary>
        Task JoinAsync(Guid lobbyId);
        Task LeaveAsync();
        Task StartAsync();
        Task<LobbyListDto> GetLobbyListAsync();
        /// <summary>
        /// The team is a byte; bot teams are set per bot index.
        /// </summary>
        Task SetTeamAsync(byte team);
        Task SetBotTeamAsync(int botIndex, byte team);
    }
}
