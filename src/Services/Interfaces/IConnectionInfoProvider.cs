using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Keeps the game server address to connect to; null while none is stored.
    /// </summary>
    public interface IConnectionInfoProvider
    {
        GameServerInfo GetGameServerInfo();
        void SetGameServerInfo(GameServerInfo info);
    }
}
