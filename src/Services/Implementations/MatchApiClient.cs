using System;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// The backend's match routes under matches/.
    /// </summary>
    public class MatchApiClient : IMatchApiClient
    {
        private readonly IApiClient _api;

        public MatchApiClient(IApiClient api)
        {
            _api = api;
        }

        /// <summary>
        /// The anonymous object's property names become the request's field names, so renaming a
        /// parameter changes what the backend receives.
        /// </summary>
        public Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount)
            => _api.Post<Guid>("matches", new { mapName, maxPlayers, weaponSet, matchDurationMinutes, friendlyFire, botCount });

        /// <summary>
        /// Join and leave send no body; the match id in the route is the only input.
        /// </summary>
        public Task JoinMatch(Guid matchId) => _api.Post($"matches/{matchId}/join");

        public Task LeaveMatch(Guid matchId) => _api.Post($"matches/{matchId}/leave");

        /// <summary>
        /// The backend allocates the game server; GetStatus reports it.
        /// </summary>
        public Task StartMatch(Guid matchId) => _api.Post($"matches/{matchId}/start");

        public Task SetTeam(Guid matchId, byte team) => _api.Post($"matches/{matchId}/team", new { team });

        public Task SetBotTeam(Guid matchId, int botIndex, byte team) => _api.Post($"matches/{matchId}/botteam", new { botIndex, team });

        /// <summary>
        /// Each call fetches the status again; nothing is cached here.
        /// </summary>
        public Task<MatchStatusDto> GetStatus(Guid matchId) => _api.Get<MatchStatusDto>($"matches/{matchId}");
    }
}
