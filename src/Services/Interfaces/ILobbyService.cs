using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Hellmets.Services.Models.Lobby;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// One platform lobby at a time with its data and member data; GetData returns "" for an
    /// unset key or outside a lobby.
    /// </summary>
    public interface ILobbyService
    {
        bool IsAvailable { get; }
        bool IsInLobby { get; }
        string LocalDisplayName { get; }
        ulong CurrentLobbyId { get; }
        bool IsOwner { get; }

        event Action<ulong> OnLobbyEntered;
        event Action OnLobbyLeft;
        event Action OnMembersChanged;
        event Action OnLobbyDataChanged;
        event Action<ulong> OnJoinRequested;

        /// <summary>
        /// The visibility and member limit are passed to the platform lobby as given.
        /// </summary>
        Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers);
        Task<bool> JoinAsync(ulong lobbyId);
        void Leave();
        Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50);

        ulong LocalSteamId { get; }
        IReadOnlyList<LobbyMember> GetMembers();
        void SetData(string key, string value);
        /// <summary>
        /// Reads the current lobby's data; compare against "" to detect a missing key.
        /// </summary>
        string GetData(string key);
        /// <summary>
        /// Takes no member id, so this writes only the local member's data; GetMemberData can read
        /// any member by Steam id.
        /// </summary>
        void SetMemberData(string key, string value);
        string GetMemberData(ulong steamId, string key);
        void OpenInviteOverlay();
        void OpenFriendsOverlay();

        void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers);
        void PublishMenuStatus();
        void PublishIngameStatus(string mapName, int membersCount);
    }
}
