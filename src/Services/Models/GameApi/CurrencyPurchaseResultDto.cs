namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Coin balance after a currency purchase.
    /// </summary>
    public class CurrencyPurchaseResultDto
    {
        public int Balance { get; set; }
    }
}
