using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Local
{
    /// <summary>
    /// Keeps the game server address between the lobby and the game scene.
    /// </summary>
    public class ConnectionInfoProvider : IConnectionInfoProvider
    {
        private GameServerInfo _gameServerInfo;

        public GameServerInfo GetGameServerInfo()
        {
            return _gameServerInfo;
        }

        public void SetGameServerInfo(GameServerInfo info)
        {
            _gameServerInfo = info;
        }
    }
}
