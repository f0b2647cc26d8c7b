using System.Collections.Generic;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Everything the menu needs about the player after sign-in.
    /// </summary>
    public class InitPlayerData
    {
        public int WonGames { get; set; }
        public string PlayerName { get; set; }
        public List<string> AvailableSkins { get; set; }
        public SkinDataDto CurrentSkin { get; set; }
        public int Balance { get; set; }
        public List<MapInfoDto> AvailableMaps { get; set; }
    }
}
