using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Steam
{
    /// <summary>
    /// Charges the test coin product to the player's Steam account through the backend. Coins are
    /// granted only for a paid order; an unpaid one fails with the backend's ApiException.
    /// </summary>
    public class SteamCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private readonly ICurrencyPurchaseApiClient _api;

        public SteamCurrencyPurchaseFlow(ICurrencyPurchaseApiClient api)
        {
            _api = api;
        }

        public async Task<CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            CurrencyOrderDto order = await _api.CreateOrder();
            return await _api.CompleteOrder(order.OrderId);
        }
    }
}
