using System;
using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The backend's match lifecycle: create, join, teams, start, then status until a server is ready.
    /// </summary>
    public interface IMatchApiClient
    {
        Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount);
        Task JoinMatch(Guid matchId);
        Task LeaveMatch(Guid matchId);
        Task StartMatch(Guid matchId);
        Task SetTeam(Guid matchId, byte team);
        Task SetBotTeam(Guid matchId, int botIndex, byte team);
        Task<MatchStatusDto> GetStatus(Guid matchId);
    }
}
