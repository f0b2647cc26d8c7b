using System.Collections.Generic;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// The shop's entries with the player's balance.
    /// </summary>
    public class ShopOfferDto
    {
        public int Balance { get; set; }
        public List<ShopEntryDto> Items { get; set; }
    }
}
