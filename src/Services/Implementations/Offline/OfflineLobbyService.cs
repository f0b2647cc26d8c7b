/*
 * Stands in for the Steam lobby service when Steam is absent. Every query reports no lobby, zero
 * ids and empty strings or lists. Setters, status publishing and overlays do nothing, and only the
 * two calls that would create or join a lobby throw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.Lobby;

namespace Hellmets.Services.Implementations.Offline
{
    // No-op ohne Steam: RichPresence, Einladungs- und Freundesoverlay gibt es hier nicht.
    // Host/Beitritt scheitern kontrolliert.
    public class OfflineLobbyService : ILobbyService
    {
        /// <summary>
        /// IsAvailable is false, so callers can check it before offering hosting or joining at all.
        /// </summary>
        public bool IsAvailable => false;
        public bool IsInLobby => false;
        public string LocalDisplayName => "Offline";
        public ulong CurrentLobbyId => 0;
        public bool IsOwner => false;

        public event Action<ulong> OnLobbyEntered;
        public event Action OnLobbyLeft;
        public event Action OnMembersChanged;
        public event Action OnLobbyDataChanged;
        public event Action<ulong> OnJoinRequested;

        /// <summary>
        /// The exception is thrown when the method is called, not stored in a returned task, so
        /// code that keeps the task before awaiting it sees the error at the call itself.
        /// </summary>
        public Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers)
            => throw new InvalidOperationException("Offline-Modus: Hosten ist ohne Steam nicht verfuegbar.");

        public Task<bool> JoinAsync(ulong lobbyId)
            => throw new InvalidOperationException("Offline-Modus: Beitreten ist ohne Steam nicht verfuegbar.");

        public void Leave() { }

        /// <summary>
        /// maxResults is ignored; the result is always an empty list.
        /// </summary>
        public Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50)
            => Task.FromResult<IReadOnlyList<LobbyInfo>>(Array.Empty<LobbyInfo>());

        public ulong LocalSteamId => 0;
        public IReadOnlyList<LobbyMember> GetMembers() => Array.Empty<LobbyMember>();
        public void SetData(string key, string value) { }
        public string GetData(string key) => string.Empty;
        public void SetMemberData(string key, string value) { }
        public string GetMemberData(ulong steamId, string key) => string.Empty;
        public void OpenInviteOverlay() { }
        public void OpenFriendsOverlay() { }

        public void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers) { }
        public void PublishMenuStatus() { }
        public void PublishIngameStatus(string mapName, int membersCount) { }
    }
}
