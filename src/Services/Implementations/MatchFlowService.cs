/*
 * Coordinates a match between a platform lobby and the match API. The host creates the match and
 * stores its id and settings as lobby data, and members read that id back when they join. Lobby
 * events and local team changes become LobbyStateDto snapshots and presence updates. Starting sets
 * a "started" lobby flag; the host, and each member that sees the flag, then polls the match
 * status once per second until a server is ready, the match fails or two minutes pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using Hellmets.Services.Models.Lobby;
using UnityEngine;

namespace Hellmets.Services.Implementations
{
    public class MatchFlowService : IMatchFlow, IDisposable
    {
        /// <summary>
        /// With PollTimeout below, this allows roughly 120 status requests per poll, and fewer when
        /// requests are slow.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(2);

        private readonly ILobbyService _lobby;
        private readonly IMatchApiClient _matchApi;
        private readonly IDiscordService _discord;

        /// <summary>
        /// Empty while no match is known; HostAsync or JoinAsync sets it, and LeaveAsync and
        /// HandleLobbyLeft clear it.
        /// </summary>
        private Guid _matchId;
        private CancellationTokenSource _pollCancellation;
        /// <summary>
        /// True from BeginPolling until the poll ends in success or failure, or until StopPolling
        /// runs; while it is set, a second poll is refused.
        /// </summary>
        private bool _pollingStarted;
        /// <summary>
        /// The match whose start has been acted on, so later data changes with the flag still set
        /// do not start it again.
        /// </summary>
        private Guid _startedMatchId;
        private bool _pendingInviteTaken;

        public MatchFlowService(ILobbyService lobby, IMatchApiClient matchApi, IDiscordService discord)
        {
            _lobby = lobby;
            _matchApi = matchApi;
            _discord = discord;

            _lobby.OnMembersChanged += HandleMembersChanged;
            _lobby.OnLobbyDataChanged += HandleLobbyDataChanged;
            _lobby.OnLobbyLeft += HandleLobbyLeft;
            _lobby.OnJoinRequested += HandleJoinRequested;
        }

        public event Action<LobbyStateDto> OnLobbyStateChanged;
        public event Action OnHostStarted;
        public event Action<GameServerInfo> OnGameAllocated;
        public event Action OnLobbyClosed;
        public event Action<string> OnMatchFailed;
        public event Action<Guid> OnInviteAccepted;

        public bool IsHost => _lobby.IsOwner;
        public bool IsInLobby => _lobby.IsInLobby;
        public bool IsSteamAvailable => _lobby.IsAvailable;
        public string LocalDisplayName => _lobby.LocalDisplayName;

        /// <summary>
        /// Only the first call looks at the command line; later calls return false even when the
        /// first call found nothing.
        /// </summary>
        public bool TryTakePendingInvite(out Guid lobbyId)
        {
            lobbyId = Guid.Empty;
            if (_pendingInviteTaken)
            {
                return false;
            }
            _pendingInviteTaken = true;

            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end because the id is the argument after the flag, so a
            // trailing "+connect_lobby" with no value is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "+connect_lobby")
                {
                    continue;
                }
                // The first occurrence decides: a non-numeric or zero id ends the search with
                // false instead of trying later occurrences.
                if (!ulong.TryParse(args[i + 1], out ulong steamLobbyId) || steamLobbyId == 0UL)
                {
                    return false;
                }
                lobbyId = SteamIdGuid.ToGuid(steamLobbyId);
                return true;
            }

            return false;
        }

        public void OpenFriendsOverlay()
        {
            _lobby.OpenFriendsOverlay();
        }

        public async Task HostAsync(string mapName, int maxPlayers, bool isPrivate, byte weaponSet,
                                    int matchDurationMinutes, bool friendlyFire, int botCount)
        {
            // The match is created on the API before the lobby exists, so the lobby can carry its
            // id from the start; if creation throws, no lobby is made.
            _matchId = await _matchApi.CreateMatch(mapName, maxPlayers, weaponSet, matchDurationMinutes, friendlyFire, botCount);
            await _lobby.CreateAsync(isPrivate ? LobbyVisibility.Private : LobbyVisibility.Public, maxPlayers);

            _lobby.SetData("map", mapName);
            _lobby.SetData("maxplayers", maxPlayers.ToString());
            // JoinAsync on joining clients reads this entry; without it they cannot find the
            // match.
            _lobby.SetData("match", _matchId.ToString());
            _lobby.SetData("botcount", botCount.ToString());
            // Stores one zero per bot, so every bot starts with team 0; for example, botCount 3
            // stores "0,0,0".
            _lobby.SetData("botteams", string.Join(",", new byte[botCount]));

            RaiseLobbyState();
        }

        public async Task JoinAsync(Guid lobbyId)
        {
            bool joined = await _lobby.JoinAsync(SteamIdGuid.FromGuid(lobbyId));
            if (!joined)
            {
                throw new InvalidOperationException("Der Lobby konnte nicht beigetreten werden.");
            }

            // A lobby without a parsable match id is left again before the exception is thrown, so
            // a failed join does not keep the lobby membership.
            if (!Guid.TryParse(_lobby.GetData("match"), out _matchId))
            {
                _lobby.Leave();
                throw new InvalidOperationException("Diese Lobby gehoert zu keiner gueltigen Partie.");
            }
            await _matchApi.JoinMatch(_matchId);
            RaiseLobbyState();
        }

        public async Task LeaveAsync()
        {
            StopPolling();
            // The id is copied and cleared before any await, so events raised in the meantime
            // already see no match; the API leave uses the copy and is skipped when no match was
            // set.
            Guid matchId = _matchId;
            _matchId = Guid.Empty;

            _lobby.Leave();
            _discord.PublishMenuStatus();

            if (matchId != Guid.Empty)
            {
                await _matchApi.LeaveMatch(matchId);
            }
        }

        public async Task StartAsync()
        {
            if (_matchId == Guid.Empty)
            {
                throw new InvalidOperationException("Es laeuft keine Partie.");
            }
            await _matchApi.StartMatch(_matchId);
            // Members learn of the start through this flag in HandleLobbyDataChanged; the host set
            // the flag itself, so it starts its own poll directly below.
            _lobby.SetData("started", "1");
            OnHostStarted?.Invoke();

            BeginPolling();
        }

        public async Task<LobbyListDto> GetLobbyListAsync()
        {
            // Requests at most 50 lobbies. Entries are keyed by the lobby id converted to a Guid,
            // so a repeated id keeps the last entry, and HostId is always empty.
            IReadOnlyList<LobbyInfo> lobbies = await _lobby.GetListAsync(50);
            Dictionary<Guid, LobbyDto> list = new Dictionary<Guid, LobbyDto>();
            foreach (LobbyInfo info in lobbies)
            {
                list[SteamIdGuid.ToGuid(info.Id)] = new LobbyDto
                {
                    HostId = Guid.Empty,
                    HostName = info.OwnerName,
                    NumPlayers = info.MemberCount,
                    MaxPlayers = info.MaxMembers,
                    MapName = info.MapName,
                };
            }

            return new LobbyListDto { Lobbies = list };
        }

        public void Dispose()
        {
            StopPolling();
            _lobby.OnMembersChanged -= HandleMembersChanged;
            _lobby.OnLobbyDataChanged -= HandleLobbyDataChanged;
            _lobby.OnLobbyLeft -= HandleLobbyLeft;
            _lobby.OnJoinRequested -= HandleJoinRequested;
        }

        private void HandleMembersChanged()
        {
            RaiseLobbyState();
        }

        private void HandleJoinRequested(ulong lobbyId)
        {
            OnInviteAccepted?.Invoke(SteamIdGuid.ToGuid(lobbyId));
        }

        private void HandleLobbyDataChanged()
        {
            RaiseLobbyState();

            // The lobby state is raised first in every case. Polling is then skipped when a poll
            // is already running, when this match was already started here (the flag stays "1"
            // after a poll ends), or when the flag is not set.
            if (_pollingStarted || _startedMatchId == _matchId || _lobby.GetData("started") != "1")
            {
                return;
            }

            OnHostStarted?.Invoke();
            BeginPolling();
        }

        private void HandleLobbyLeft()
        {
            // Resets only local state; unlike LeaveAsync, this sends no leave request to the match
            // API.
            StopPolling();
            _matchId = Guid.Empty;
            OnLobbyClosed?.Invoke();
        }

        /// <summary>
        /// Falls back to the member's position plus one when the stored team is missing, unparsable
        /// or 0; for example, the third member (index 2) with no entry gets team 3.
        /// </summary>
        private static byte ParseTeam(string raw, int memberIndex)
        {
            if (!byte.TryParse(raw, out byte team) || team < 1)
            {
                return (byte)(memberIndex + 1);
            }
            return team;
        }

        public async Task SetTeamAsync(byte team)
        {
            // Lobby member data is written first, so other members see the choice even when no
            // match id is known and the API call is skipped.
            _lobby.SetMemberData("team", team.ToString());

            if (_matchId != Guid.Empty)
            {
                await _matchApi.SetTeam(_matchId, team);
            }

            RaiseLobbyState();
        }

        public async Task SetBotTeamAsync(int botIndex, byte team)
        {
            List<byte> botTeams = ReadBotTeams();
            // An index outside the stored bot list is ignored silently, with no lobby, API or
            // state update.
            if (botIndex < 0 || botIndex >= botTeams.Count)
            {
                return;
            }

            botTeams[botIndex] = team;

            _lobby.SetData("botteams", string.Join(",", botTeams));

            if (_matchId != Guid.Empty)
            {
                await _matchApi.SetBotTeam(_matchId, botIndex, team);
            }

            RaiseLobbyState();
        }

        private List<byte> ReadBotTeams()
        {
            // A missing or unparsable bot count reads as 0.
            int.TryParse(_lobby.GetData("botcount"), out int botCount);

            string[] raw = (_lobby.GetData("botteams") ?? string.Empty).Split(',');
            // The count is capped by the number of stored entries. For example, botcount "2" with
            // empty botteams splits into one empty entry, which fails to parse, so the list is
            // [0].
            botCount = Math.Max(0, Math.Min(botCount, raw.Length));
            List<byte> botTeams = new List<byte>(botCount);
            for (int i = 0; i < botCount; i++)
            {
                botTeams.Add(i < raw.Length && byte.TryParse(raw[i], out byte team) ? team : (byte)0);
            }
            return botTeams;
        }

        private void RaiseLobbyState()
        {
            if (!_lobby.IsInLobby)
            {
                return;
            }

            IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
            LobbyMember owner = members.FirstOrDefault(m => m.IsOwner);

            string map = _lobby.GetData("map");
            int.TryParse(_lobby.GetData("maxplayers"), out int maxPlayers);

            LobbyStateDto state = new LobbyStateDto
            {
                HostId = SteamIdGuid.ToGuid(owner.SteamId),
                HostName = owner.DisplayName ?? string.Empty,
                LocalPlayerId = SteamIdGuid.ToGuid(_lobby.LocalSteamId),
                BotTeams = ReadBotTeams(),
                MapName = map,
                MaxPlayers = maxPlayers,
                Players = members.Select((member, index) => new PlayerDto
                {
                    PlayerId = SteamIdGuid.ToGuid(member.SteamId),
                    PlayerName = member.DisplayName,
                    Team = ParseTeam(_lobby.GetMemberData(member.SteamId, "team"), index),
                }).ToList(),
            };
            OnLobbyStateChanged?.Invoke(state);

            _lobby.PublishLobbyStatus(map, members.Count, maxPlayers);
            _discord.PublishLobbyStatus(map, members.Count, maxPlayers);
        }

        private void BeginPolling()
        {
            if (_pollingStarted)
            {
                return;
            }
            _pollingStarted = true;
            // Recording the match here lets HandleLobbyDataChanged refuse to start the same match
            // again once this poll has ended.
            _startedMatchId = _matchId;
            // A poll that ended by success or failure leaves its source behind.
            _pollCancellation?.Dispose();
            _pollCancellation = new CancellationTokenSource();
            // The match id is passed by value, so the poll keeps querying this match even if
            // _matchId changes later. The task is not awaited and reports only through events.
            _ = PollUntilReady(_matchId, _pollCancellation.Token);
        }

        private void StopPolling()
        {
            _pollingStarted = false;
            _pollCancellation?.Cancel();
            _pollCancellation?.Dispose();
            _pollCancellation = null;
        }

        private async Task PollUntilReady(Guid matchId, CancellationToken cancellationToken)
        {
            // The deadline is checked only at the top of each round, so a slow request can push
            // the failure past two minutes.
            DateTime deadline = DateTime.UtcNow + PollTimeout;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Fail("Die Zuteilung hat zu lange gedauert.");
                        return;
                    }

                    MatchStatusDto status = await _matchApi.GetStatus(matchId);
                    // Leaving while the request ran cancels it: no allocation after the lobby is gone.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (status.State == MatchState.Failed)
                    {
                        Fail(status.FailureReason ?? "Es konnte kein Spielserver zugeteilt werden.");
                        return;
                    }

                    // Ready without an IP keeps polling; a missing port becomes 0 and a missing
                    // join ticket becomes an empty string.
                    if (status.State == MatchState.Ready && !string.IsNullOrEmpty(status.Ip))
                    {
                        // Cleared so the next match's start can begin a fresh poll.
                        _pollingStarted = false;
                        OnGameAllocated?.Invoke(new GameServerInfo
                        {
                            Ip = status.Ip,
                            Port = status.Port ?? 0,
                            JoinTicket = status.JoinTicket ?? string.Empty,
                        });

                        IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
                        string mapName = _lobby.GetData("map");
                        _lobby.PublishIngameStatus(mapName, members.Count);
                        _discord.PublishIngameStatus(mapName, members.Count);
                        return;
                    }

                    // Cancelling during the wait throws OperationCanceledException, which ends the
                    // poll without raising OnMatchFailed.
                    await Task.Delay(PollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Any other error, such as a failing status request, is logged and ends the poll
                // with a general failure message.
                Debug.LogError($"[MatchFlow] Statusabfrage fehlgeschlagen: {e}");
                Fail("Die Verbindung zu den Spieldiensten ist abgerissen.");
            }
        }

        private void Fail(string reason)
        {
            // _startedMatchId is kept, so the still-set started flag does not restart polling for
            // the failed match.
            _pollingStarted = false;
            OnMatchFailed?.Invoke(reason);
        }
    }
}
