/*
 * Accepts every Discord status call and does nothing, so callers can publish status
 * unconditionally while offline.
 */
using Hellmets.Services.Interfaces;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineDiscordService : IDiscordService
    {
        public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers) { }
        public void PublishMenuStatus() { }
        public void PublishIngameStatus(string mapName, int membersCount) { }
    }
}
