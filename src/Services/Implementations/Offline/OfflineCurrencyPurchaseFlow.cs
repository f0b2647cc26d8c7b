/*
 * Adds a fixed 500 coins to the OfflineState balance on each test purchase and returns the new
 * total, with no payment step and no upper limit.
 */
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private const int TestCoinsGranted = 500;

        private readonly OfflineState _state;

        public OfflineCurrencyPurchaseFlow(OfflineState state)
        {
            _state = state;
        }

        public Task<CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            // Example: the default balance of 5000 becomes 5500 after one call.
            _state.Balance += TestCoinsGranted;

            return Task.FromResult(new CurrencyPurchaseResultDto
            {
                Balance = _state.Balance
            });
        }
    }
}
