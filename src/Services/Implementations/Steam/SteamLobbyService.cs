/*
 * Wraps Steamworks matchmaking for lobbies. The constructor registers call results and callbacks
 * only when SteamManager reports Steam as initialized, and public members check availability or
 * membership first. CreateAsync, JoinAsync and GetListAsync each store a TaskCompletionSource,
 * start a Steam call and return its task; the matching callback completes and clears that source.
 * One source per kind is kept, so a second request of the same kind faults the first.
 * _currentLobby is set by the callbacks, reset by Leave, and read by the membership checks, data
 * access and event filters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

using LobbyVisibility = Hellmets.Services.Models.Lobby.LobbyVisibility;
using LobbyMember = Hellmets.Services.Models.Lobby.LobbyMember;
using LobbyInfo = Hellmets.Services.Models.Lobby.LobbyInfo;

namespace Hellmets.Services.Implementations.Steam
{
    public class SteamLobbyService : Hellmets.Services.Interfaces.ILobbyService, IDisposable
    {
        /// <summary>
        /// Each call result delivers the outcome of the specific Steam API call bound to it through
        /// Set; all of them stay null when Steam was not initialized.
        /// </summary>
        private readonly CallResult<LobbyCreated_t> _lobbyCreated;
        private readonly CallResult<LobbyEnter_t> _lobbyEntered;
        private readonly CallResult<LobbyMatchList_t> _lobbyList;
        /// <summary>
        /// These receive every broadcast of their type from Steam, not only answers to calls made
        /// here, hence the lobby-id checks in OnChatUpdate and OnDataUpdate.
        /// </summary>
        private readonly Callback<LobbyChatUpdate_t> _chatUpdate;
        private readonly Callback<LobbyDataUpdate_t> _dataUpdate;
        private readonly Callback<GameLobbyJoinRequested_t> _joinRequested;

        // Ausstehende Erstell-/Beitritt-/Listen-Aufrufe.
        private TaskCompletionSource<ulong> _pendingCreate;
        private TaskCompletionSource<bool> _pendingJoin;
        private TaskCompletionSource<IReadOnlyList<LobbyInfo>> _pendingList;
        /// <summary>
        /// Nil, with id 0, while outside a lobby; IsValid is false for it, which is what IsInLobby
        /// relies on.
        /// </summary>
        private CSteamID _currentLobby;

        public SteamLobbyService()
        {
            if (!SteamManager.Initialized)
            {
                // Bewusst keine Exception: Das Spiel soll auch ohne Steam startbar bleiben.
                Debug.LogWarning("[SteamLobby] Steam ist nicht initialisiert -- Lobbies stehen nicht zur Verfuegung. "
                    + "Laeuft der Steam-Client, und steht in steam_appid.txt die richtige AppID?");
                // Returning early leaves every Steam handle null; the public members guard with
                // IsAvailable or IsInLobby before touching them, and Dispose uses null checks.
                return;
            }

            _lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            _lobbyEntered = CallResult<LobbyEnter_t>.Create(OnLobbyEnterResult);
            _lobbyList = CallResult<LobbyMatchList_t>.Create(OnLobbyListResult);
            _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
            _dataUpdate = Callback<LobbyDataUpdate_t>.Create(OnDataUpdate);
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequestedFromSteam);
        }

        public bool IsAvailable => SteamManager.Initialized;
        public bool IsInLobby => _currentLobby.IsValid();
        public string LocalDisplayName => IsAvailable ? SteamFriends.GetPersonaName() : string.Empty;
        public ulong CurrentLobbyId => _currentLobby.m_SteamID;
        public bool IsOwner => IsInLobby && SteamMatchmaking.GetLobbyOwner(_currentLobby) == SteamUser.GetSteamID();

        public event Action<ulong> OnLobbyEntered;
        public event Action OnLobbyLeft;
        public event Action OnMembersChanged;
        public event Action OnLobbyDataChanged;
        public event Action<ulong> OnJoinRequested;

        public Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers)
        {
            if (!IsAvailable) return Task.FromException<ulong>(new InvalidOperationException("Steam ist nicht verfuegbar."));

            // Faults any earlier create task before the field is replaced, so its awaiter gets an
            // exception instead of waiting for a result that would now go to the new source.
            FailPending(ref _pendingCreate, "Es wurde eine zweite Lobby-Erstellung gestartet.");
            // RunContinuationsAsynchronously keeps awaiting code from running inside the Steam
            // callback at the moment the source is completed.
            _pendingCreate = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);

            SteamAPICall_t call = SteamMatchmaking.CreateLobby(ToSteamType(visibility), maxMembers);
            _lobbyCreated.Set(call);
            return _pendingCreate.Task;
        }

        public Task<bool> JoinAsync(ulong lobbyId)
        {
            // Unlike CreateAsync, an unavailable Steam yields false here rather than a faulted
            // task.
            if (!IsAvailable) return Task.FromResult(false);

            FailPending(ref _pendingJoin, "Es wurde ein zweiter Beitritt gestartet.");
            _pendingJoin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            SteamAPICall_t call = SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
            _lobbyEntered.Set(call);
            return _pendingJoin.Task;
        }

        public void Leave()
        {
            if (!IsInLobby) return;
            SteamMatchmaking.LeaveLobby(_currentLobby);
            // The lobby is reset before presence is cleared and OnLobbyLeft is raised, so handlers
            // already see IsInLobby as false.
            _currentLobby = CSteamID.Nil;
            // ClearRichPresence removes every key, including connect; PublishMenuStatus then sets
            // the menu status again.
            SteamFriends.ClearRichPresence();
            PublishMenuStatus();
            OnLobbyLeft?.Invoke();
        }

        public Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50)
        {
            if (!IsAvailable) return Task.FromResult<IReadOnlyList<LobbyInfo>>(Array.Empty<LobbyInfo>());

            FailPending(ref _pendingList, "Es wurde eine zweite Lobby-Abfrage gestartet.");
            _pendingList = new TaskCompletionSource<IReadOnlyList<LobbyInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Matches the game key that OnLobbyCreated writes into each lobby it creates; Steam
            // applies these filters only to the next RequestLobbyList, so they are added again for
            // every query.
            SteamMatchmaking.AddRequestLobbyListStringFilter("game", "hellmets", ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(maxResults);

            SteamAPICall_t call = SteamMatchmaking.RequestLobbyList();
            _lobbyList.Set(call);
            return _pendingList.Task;
        }

        public ulong LocalSteamId => IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0;

        /// <summary>
        /// Builds the list from Steam's current data on each call and marks the entry whose id
        /// equals the lobby owner; outside a lobby the list is empty.
        /// </summary>
        public IReadOnlyList<LobbyMember> GetMembers()
        {
            if (!IsInLobby) return Array.Empty<LobbyMember>();

            CSteamID owner = SteamMatchmaking.GetLobbyOwner(_currentLobby);
            int count = SteamMatchmaking.GetNumLobbyMembers(_currentLobby);
            List<LobbyMember> members = new List<LobbyMember>(count);
            for (int i = 0; i < count; i++)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(_currentLobby, i);
                members.Add(new LobbyMember(member.m_SteamID, SteamFriends.GetFriendPersonaName(member), member == owner));
            }
            return members;
        }

        public void SetData(string key, string value)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyData(_currentLobby, key, value);
        }

        public string GetData(string key)
        {
            // Outside a lobby this returns an empty string, the same value Steam gives for an
            // unset key, so callers handle both cases alike.
            if (!IsInLobby) return string.Empty;
            // Steam liefert einen leeren String, wenn der Schluessel nicht belegt ist.
            return SteamMatchmaking.GetLobbyData(_currentLobby, key);
        }

        public void SetMemberData(string key, string value)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyMemberData(_currentLobby, key, value);
        }

        public string GetMemberData(ulong steamId, string key)
        {
            if (!IsInLobby) return string.Empty;
            // Steam liefert einen leeren String, wenn der Schluessel nicht belegt ist.
            return SteamMatchmaking.GetLobbyMemberData(_currentLobby, new CSteamID(steamId), key);
        }

        public void OpenInviteOverlay()
        {
            if (!IsInLobby) return;
            SteamFriends.ActivateGameOverlayInviteDialog(_currentLobby);
        }

        public void OpenFriendsOverlay()
        {
            if (!IsAvailable) return;
            SteamFriends.ActivateGameOverlay("Friends");
        }

        /// <summary>
        /// Publishes the connect key with the current lobby id, so lobby 42 gives "+connect_lobby
        /// 42"; both callers set _currentLobby first, so the value carries the id of the newly
        /// entered lobby.
        /// </summary>
        private void PublishRichPresence()
        {
            SteamFriends.SetRichPresence("connect", "+connect_lobby " + _currentLobby.m_SteamID);
        }

        // Vollstaendiges Status-Set fuer eine Hellmets-Lobby.
        public void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers)
        {
            // Counts are sent as decimal strings because rich presence values are strings; unlike
            // PublishIngameStatus, this also sets maxplayers.
            if (!IsAvailable) return;
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InLobby");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
            SteamFriends.SetRichPresence("maxplayers", maxPlayers.ToString());
        }

        // Status ohne Lobby: Hauptmenue bzw. verlassene Lobby.
        public void PublishMenuStatus()
        {
            if (!IsAvailable) return;
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "AtMainMenu");
        }

        /// <summary>
        /// Sets the in-game state with map and player count but does not touch maxplayers.
        /// </summary>
        public void PublishIngameStatus(string mapName, int numPlayers)
        {
            if (!IsAvailable) return;
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InGame");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
        }

        /// <summary>
        /// Leaves any current lobby first, while the handles still exist, then releases them; the
        /// null checks cover a constructor that returned early.
        /// </summary>
        public void Dispose()
        {
            Leave();
            _lobbyCreated?.Dispose();
            _lobbyEntered?.Dispose();
            _lobbyList?.Dispose();
            _chatUpdate?.Dispose();
            _dataUpdate?.Dispose();
            _joinRequested?.Dispose();
        }

        // ----------------------------------------------------------------------
        // Steam-Callbacks.
        // ----------------------------------------------------------------------

        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            // An IO failure or any result other than OK faults the pending create task, and the
            // message names either the connection failure or the Steam result code.
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            {
                CompletePendingWithError(ref _pendingCreate, "Lobby konnte nicht erstellt werden: " + (ioFailure ? "Verbindungsfehler" : result.m_eResult.ToString()));
                return;
            }

            _currentLobby = new CSteamID(result.m_ulSteamIDLobby);
            // GetListAsync filters on the game key and reads owner into OwnerName, so a lobby
            // lacking the game key would not be listed at all.
            SteamMatchmaking.SetLobbyData(_currentLobby, "game", "hellmets");
            SteamMatchmaking.SetLobbyData(_currentLobby, "owner", SteamFriends.GetPersonaName());
            PublishRichPresence();

            // The source is taken and cleared before it completes, so the field only holds a
            // request that is still waiting; the null check tolerates a result arriving with no
            // request waiting.
            TaskCompletionSource<ulong> pending = _pendingCreate;
            _pendingCreate = null;
            pending?.TrySetResult(_currentLobby.m_SteamID);
            OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
        }

        private void OnLobbyEnterResult(LobbyEnter_t result, bool ioFailure)
        {
            // Entry counts only when there is no IO failure and the response is success; any other
            // response, such as a full or missing lobby, yields false instead of an exception,
            // unlike a failed create.
            bool entered = !ioFailure && result.m_EChatRoomEnterResponse == (uint) EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (entered)
            {
                // _currentLobby changes only on success, so a failed join keeps whatever lobby
                // state was already there.
                _currentLobby = new CSteamID(result.m_ulSteamIDLobby);
                PublishRichPresence();
            }
            TaskCompletionSource<bool> pending = _pendingJoin;
            _pendingJoin = null;
            pending?.TrySetResult(entered);

            if (entered) OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
        }

        private void OnLobbyListResult(LobbyMatchList_t result, bool ioFailure)
        {
            if (ioFailure)
            {
                CompletePendingWithError(ref _pendingList, "Lobby-Liste konnte nicht abgerufen werden.");
                return;
            }

            // Steam reports the count as unsigned, hence the cast; GetLobbyByIndex is read inside
            // this callback, where indexes 0 to count minus one refer to this result.
            List<LobbyInfo> lobbies = new List<LobbyInfo>((int) result.m_nLobbiesMatching);
            for (int i = 0; i < result.m_nLobbiesMatching; i++)
            {
                CSteamID lobby = SteamMatchmaking.GetLobbyByIndex(i);
                // The owner key is written at creation. The map and maxplayers keys are read as
                // whatever lobby data holds, and ParseOrZero turns an unset or non-numeric
                // maxplayers into 0.
                lobbies.Add(new LobbyInfo
                {
                    Id = lobby.m_SteamID,
                    OwnerName = SteamMatchmaking.GetLobbyData(lobby, "owner"),
                    MapName = SteamMatchmaking.GetLobbyData(lobby, "map"),
                    MemberCount = SteamMatchmaking.GetNumLobbyMembers(lobby),
                    MaxMembers = ParseOrZero(SteamMatchmaking.GetLobbyData(lobby, "maxplayers"))
                });
            }

            TaskCompletionSource<IReadOnlyList<LobbyInfo>> pending = _pendingList;
            _pendingList = null;
            pending?.TrySetResult(lobbies);
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            // Updates for any other lobby are ignored; outside a lobby the id is 0, so no member
            // or data events are raised.
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID) return;
            OnMembersChanged?.Invoke();
        }

        private void OnDataUpdate(LobbyDataUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID) return;
            OnLobbyDataChanged?.Invoke();
        }

        /// <summary>
        /// Only forwards the requested lobby id; this service does not join on its own, that is
        /// left to the OnJoinRequested listeners.
        /// </summary>
        private void OnJoinRequestedFromSteam(GameLobbyJoinRequested_t request)
        {
            OnJoinRequested?.Invoke(request.m_steamIDLobby.m_SteamID);
        }

        /// <summary>
        /// Private and FriendsOnly map directly; Public and any other value become a public lobby.
        /// </summary>
        private static ELobbyType ToSteamType(LobbyVisibility visibility)
        {
            switch (visibility)
            {
                case LobbyVisibility.Private: return ELobbyType.k_ELobbyTypePrivate;
                case LobbyVisibility.FriendsOnly: return ELobbyType.k_ELobbyTypeFriendsOnly;
                default: return ELobbyType.k_ELobbyTypePublic;
            }
        }

        private static int ParseOrZero(string value) => int.TryParse(value, out int parsed) ? parsed : 0;

        /// <summary>
        /// Faults a source that is still pending when a new request of the same kind replaces it;
        /// unlike CompletePendingWithError, it writes no log entry.
        /// </summary>
        private static void FailPending<T>(ref TaskCompletionSource<T> pending, string reason)
        {
            if (pending == null) return;
            TaskCompletionSource<T> toFail = pending;
            pending = null;
            toFail.TrySetException(new InvalidOperationException(reason));
        }

        private static void CompletePendingWithError<T>(ref TaskCompletionSource<T> pending, string message)
        {
            // Asynchrone Lobby-Aktion ist fehlgeschlagen -- der Aufrufer bekommt den Fehlerstatus
            // ueber die Task-Exception, hier nur ins Logging.
            Debug.LogWarning("[SteamLobby] " + message);
            // Tolerates a null field, for a failure result that arrives when no request is
            // waiting.
            TaskCompletionSource<T> toFail = pending;
            pending = null;
            toFail?.TrySetException(new InvalidOperationException(message));
        }
    }
}
