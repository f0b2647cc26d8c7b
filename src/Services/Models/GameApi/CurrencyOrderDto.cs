using System;

namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// An order for the test coin product; coins are granted only once it is paid.
    /// </summary>
    public class CurrencyOrderDto
    {
        public Guid OrderId { get; set; }
        public bool Paid { get; set; }
    }
}
