using System;
using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The backend's billing: an order for the test product, completed only once it is paid.
    /// </summary>
    public interface ICurrencyPurchaseApiClient
    {
        Task<CurrencyOrderDto> CreateOrder();
        Task<CurrencyPurchaseResultDto> CompleteOrder(Guid orderId);
    }
}
