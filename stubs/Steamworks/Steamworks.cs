// Stand-in for Steamworks.NET: plain in-memory replacement so the game's code runs without it.
using System;
using System.Collections.Generic;
using System.Linq;
using static Steamworks.SteamStandIn;

namespace Steamworks;

public struct CSteamID
{
    public static readonly CSteamID Nil = new();
    public ulong m_SteamID;
    public CSteamID(ulong steamId) { m_SteamID = steamId; }
    public bool IsValid() => m_SteamID != 0;
    public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;
    public override int GetHashCode() => m_SteamID.GetHashCode();
    public override string ToString() => m_SteamID.ToString();
    public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
    public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
}

public struct SteamAPICall_t { public ulong m_SteamAPICall; }
public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }
public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }
public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
// m_rgfChatMemberStateChange: 1 = entered.
public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDMember; public byte m_bSuccess; }
public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; public CSteamID m_steamIDFriend; }

public sealed class CallResult<T> : IDisposable where T : struct
{
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);
    private APIDispatchDelegate _handler;
    private ulong _call;
    public static CallResult<T> Create(APIDispatchDelegate func) => new() { _handler = func };

    // Binds this object to the call; a call set earlier is no longer reported.
    public void Set(SteamAPICall_t hAPICall)
    {
        Dispose();
        _call = hAPICall.m_SteamAPICall;
        CallResultTargets[_call] = result => { _call = 0; _handler((T)result, false); };
    }

    public void Dispose() { CallResultTargets.Remove(_call); _call = 0; }
}

public sealed class Callback<T> : IDisposable where T : struct
{
    public delegate void DispatchDelegate(T param);
    private Action<object> _listener;
    public static Callback<T> Create(DispatchDelegate func)
    {
        var callback = new Callback<T> { _listener = value => { if (value is T param) func(param); } };
        Listeners.Add(callback._listener);
        return callback;
    }
    public void Dispose() => Listeners.Remove(_listener);
}

public static class SteamAPI
{
    public static bool Init() => Running = true;
    public static void Shutdown() { Running = false; Queue.Clear(); }

    // Delivers what was queued before this call: a call result to the CallResult that Set its handle, a callback to every live Callback<T> of its type.
    public static void RunCallbacks()
    {
        for (int count = Queue.Count; count > 0 && Running; count--)
        {
            var (call, value) = Queue.Dequeue();
            if (call == 0) foreach (var listener in Listeners.ToArray()) listener(value);
            else if (CallResultTargets.Remove(call, out var target)) target(value);
        }
    }
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => LocalUser;
}

public static class SteamFriends
{
    public static string GetPersonaName() => Environment.GetEnvironmentVariable("STEAM_PERSONA") is { Length: > 0 } name ? name : "Spieler";
    public static string GetFriendPersonaName(CSteamID steamIDFriend)
        => steamIDFriend == LocalUser ? GetPersonaName() : Names.GetValueOrDefault(steamIDFriend.m_SteamID, "[unknown]");
    public static void ClearRichPresence() => RichPresence.Clear();
    public static bool SetRichPresence(string key, string value) { RichPresence[key] = value ?? string.Empty; return true; }
    // Stand-in only: the local user's rich presence value for the key, "" when unset.
    public static string GetRichPresence(string key) => RichPresence.GetValueOrDefault(key, string.Empty);
    public static void ActivateGameOverlay(string dialog) { }
    public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
}

public static class SteamMatchmaking
{
    public static SteamAPICall_t CreateLobby(ELobbyType lobbyType, int maxMembers)
        => QueueCallResult(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = NewLobby(LocalUser, lobbyType, maxMembers).Id.m_SteamID });

    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
    {
        var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        if (Find(steamIDLobby) is not { } lobby) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
        else if (lobby.Members.Contains(LocalUser)) { }
        else if (lobby.Members.Count >= lobby.MaxMembers) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
        else lobby.Members.Add(LocalUser);
        return QueueCallResult(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
    }

    // The owner role passes to the next member; the last one out closes the lobby.
    public static void LeaveLobby(CSteamID steamIDLobby)
    {
        if (Find(steamIDLobby) is not { } lobby || !lobby.Members.Remove(LocalUser)) return;
        lobby.MemberData.Remove(LocalUser.m_SteamID);
        if (lobby.Members.Count == 0) Lobbies.Remove(steamIDLobby.m_SteamID);
        else if (lobby.Owner == LocalUser) lobby.Owner = lobby.Members[0];
    }

    public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison) => Filters.Add((key, value));
    public static void AddRequestLobbyListResultCountFilter(int maxResults) => CountFilter = maxResults;

    // Public lobbies whose data equal every string filter, at most the count filter (default 50); then the filters are cleared.
    public static SteamAPICall_t RequestLobbyList()
    {
        LastList = Lobbies.Values
            .Where(lobby => lobby.Type == ELobbyType.k_ELobbyTypePublic && Filters.All(f => lobby.Data.GetValueOrDefault(f.Key) == f.Value))
            .Take(CountFilter).Select(lobby => lobby.Id).ToList();
        Filters.Clear();
        CountFilter = 50;
        return QueueCallResult(new LobbyMatchList_t { m_nLobbiesMatching = (uint)LastList.Count });
    }

    public static CSteamID GetLobbyByIndex(int index) => LastList.ElementAtOrDefault(index);
    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Find(steamIDLobby)?.Owner ?? CSteamID.Nil;
    public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.Members.Count ?? 0;
    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int index) => Find(steamIDLobby)?.Members.ElementAtOrDefault(index) ?? CSteamID.Nil;
    public static string GetLobbyData(CSteamID steamIDLobby, string key) => Find(steamIDLobby)?.Data.GetValueOrDefault(key) ?? string.Empty;
    public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string key)
        => Find(steamIDLobby)?.MemberData.GetValueOrDefault(steamIDUser.m_SteamID)?.GetValueOrDefault(key) ?? string.Empty;

    // Only the owner may write lobby data.
    public static bool SetLobbyData(CSteamID steamIDLobby, string key, string value)
    {
        if (Find(steamIDLobby) is not { } lobby || lobby.Owner != LocalUser) return false;
        SetData(lobby, LocalUser, key, value, false);
        return true;
    }

    public static void SetLobbyMemberData(CSteamID steamIDLobby, string key, string value)
    {
        if (Find(steamIDLobby) is { } lobby && lobby.Members.Contains(LocalUser)) SetData(lobby, LocalUser, key, value, true);
    }

    private static Lobby Find(CSteamID steamIDLobby) => Lobbies.GetValueOrDefault(steamIDLobby.m_SteamID);
}

// Stand-in only: the in-process Steam back end (lobbies, names, rich presence, queued results) and the test hooks.
public static class SteamStandIn
{
    internal sealed class Lobby
    {
        public CSteamID Id, Owner;
        public ELobbyType Type;
        public int MaxMembers;
        public readonly List<CSteamID> Members = new();
        public readonly Dictionary<string, string> Data = new();
        public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new();
    }

    internal static readonly CSteamID LocalUser = new(76561198000000001UL);
    internal static readonly Dictionary<ulong, Lobby> Lobbies = new();
    internal static readonly Dictionary<ulong, string> Names = new();
    internal static readonly Dictionary<string, string> RichPresence = new();
    internal static readonly Queue<(ulong Call, object Value)> Queue = new();
    internal static readonly Dictionary<ulong, Action<object>> CallResultTargets = new();
    internal static readonly List<Action<object>> Listeners = new();
    internal static readonly List<(string Key, string Value)> Filters = new();
    internal static int CountFilter = 50;
    internal static List<CSteamID> LastList = new();
    internal static bool Running;
    private static ulong s_nextLobby = 109775240000000001UL, s_nextCall = 1;

    internal static Lobby NewLobby(CSteamID owner, ELobbyType type, int maxMembers)
    {
        var lobby = new Lobby { Id = new(s_nextLobby++), Owner = owner, Type = type, MaxMembers = maxMembers };
        lobby.Members.Add(owner);
        return Lobbies[lobby.Id.m_SteamID] = lobby;
    }

    internal static SteamAPICall_t QueueCallResult(object result)
    {
        Queue.Enqueue((s_nextCall, result));
        return new SteamAPICall_t { m_SteamAPICall = s_nextCall++ };
    }

    // Lobby data, or the member's own data when memberData; queues LobbyDataUpdate_t (m_ulSteamIDMember = the lobby for lobby data).
    internal static void SetData(Lobby lobby, CSteamID member, string key, string value, bool memberData)
    {
        var data = lobby.Data;
        if (memberData && !lobby.MemberData.TryGetValue(member.m_SteamID, out data)) lobby.MemberData[member.m_SteamID] = data = new();
        data[key] = value ?? string.Empty;
        Queue.Enqueue((0, new LobbyDataUpdate_t { m_ulSteamIDLobby = lobby.Id.m_SteamID, m_ulSteamIDMember = (memberData ? member : lobby.Id).m_SteamID, m_bSuccess = 1 }));
    }

    // Test hook: a public lobby of another user (up to 250 members) holding the given data.
    public static CSteamID AddLobby(ulong ownerId, string ownerName, Dictionary<string, string> data)
    {
        Names[ownerId] = ownerName;
        var lobby = NewLobby(new CSteamID(ownerId), ELobbyType.k_ELobbyTypePublic, 250);
        foreach (var pair in data ?? new()) lobby.Data[pair.Key] = pair.Value;
        return lobby.Id;
    }

    // Test hook: another user enters the lobby (queues LobbyChatUpdate_t).
    public static void AddMember(CSteamID lobby, ulong steamId, string name)
    {
        Names[steamId] = name;
        Lobbies[lobby.m_SteamID].Members.Add(new CSteamID(steamId));
        Queue.Enqueue((0, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby.m_SteamID, m_ulSteamIDUserChanged = steamId, m_rgfChatMemberStateChange = 1 }));
    }

    // Test hook: the lobby's owner writes lobby data (queues LobbyDataUpdate_t).
    public static void SetLobbyData(CSteamID lobby, string key, string value) => SetData(Lobbies[lobby.m_SteamID], lobby, key, value, false);

    // Test hook: the local user accepts an invite to the lobby in Steam (queues GameLobbyJoinRequested_t).
    public static void RaiseJoinRequest(CSteamID lobby) => Queue.Enqueue((0, new GameLobbyJoinRequested_t { m_steamIDLobby = lobby, m_steamIDFriend = SteamMatchmaking.GetLobbyOwner(lobby) }));

    // Test hook: forgets lobbies, names, rich presence, filters, queued results and registered callbacks.
    public static void Reset()
    {
        Lobbies.Clear(); Names.Clear(); RichPresence.Clear(); Queue.Clear(); CallResultTargets.Clear(); Listeners.Clear(); Filters.Clear(); LastList.Clear();
        CountFilter = 50;
    }
}
