using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Buys the test coin product; a purchase that is not paid fails instead of granting coins.
    /// </summary>
    public interface ICurrencyPurchaseFlow
    {
        Task<CurrencyPurchaseResultDto> BuyTestProductAsync();
    }
}
