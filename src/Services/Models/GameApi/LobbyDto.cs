using System;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// One entry of the lobby list.
    /// </summary>
    public class LobbyDto
    {
        public Guid HostId { get; set; }
        public string HostName { get; set; }
        public int NumPlayers { get; set; }
        public int MaxPlayers { get; set; }
        public string MapName { get; set; }
    }
}
