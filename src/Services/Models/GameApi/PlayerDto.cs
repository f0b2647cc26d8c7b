using System;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// One lobby member with the team chosen.
    /// </summary>
    public class PlayerDto
    {
        public Guid PlayerId { get; set; }
        public string PlayerName { get; set; }
        public byte Team { get; set; }
    }
}
