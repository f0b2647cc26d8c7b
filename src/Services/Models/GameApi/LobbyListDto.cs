using System;
using System.Collections.Generic;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Open lobbies by lobby id.
    /// </summary>
    public class LobbyListDto
    {
        public Dictionary<Guid, LobbyDto> Lobbies { get; set; } = new Dictionary<Guid, LobbyDto>();
    }
}
