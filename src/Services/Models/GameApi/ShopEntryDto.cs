using System;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// One skin for sale; AvailableTo null means no end date.
    /// </summary>
    public class ShopEntryDto
    {
        public Guid Id { get; set; }
        public string SkinName { get; set; }
        public int Price { get; set; }
        public bool Owned { get; set; }
        public DateTime? AvailableTo { get; set; }
    }
}
