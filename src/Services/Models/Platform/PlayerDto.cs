using System.Collections.Generic;

namespace Hellmets.Services.Models.Platform
{
    /// <summary>
    /// The signed-in player's platform profile.
    /// </summary>
    public class PlayerDto
    {
        public string Subject { get; set; }
        public List<string> Roles { get; set; }
    }
}
