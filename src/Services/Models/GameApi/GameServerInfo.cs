namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Address of an allocated game server and the ticket to join it.
    /// </summary>
    public class GameServerInfo
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string JoinTicket { get; set; }
    }
}
