using System;
using System.Collections.Generic;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Snapshot of the current lobby for the lobby screen.
    /// </summary>
    public class LobbyStateDto
    {
        public Guid HostId { get; set; }
        public string HostName { get; set; }
        public Guid LocalPlayerId { get; set; }
        public List<byte> BotTeams { get; set; }
        public string MapName { get; set; }
        public int MaxPlayers { get; set; }
        public List<PlayerDto> Players { get; set; }
    }
}
