namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Publishes the player's status as Discord rich presence.
    /// </summary>
    public interface IDiscordService
    {
        void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers);
        void PublishIngameStatus(string mapName, int membersCount);
        void PublishMenuStatus();
    }
}
