using System;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// The backend's billing routes; completing an unpaid order fails with 402.
    /// </summary>
    public class CurrencyPurchaseApiClient : ICurrencyPurchaseApiClient
    {
        private readonly IApiClient _api;

        public CurrencyPurchaseApiClient(IApiClient api)
        {
            _api = api;
        }

        /// <summary>
        /// Each call creates a new order; completing an order that has not been paid fails with
        /// 402.
        /// </summary>
        public Task<CurrencyOrderDto> CreateOrder() => _api.Post<CurrencyOrderDto>("currency/orders");

        /// <summary>
        /// No body is sent; the order is identified only by its id in the route.
        /// </summary>
        public Task<CurrencyPurchaseResultDto> CompleteOrder(Guid orderId) => _api.Post<CurrencyPurchaseResultDto>($"currency/orders/{orderId}/complete");
    }
}
