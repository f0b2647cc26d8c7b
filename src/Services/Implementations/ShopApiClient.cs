using System;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// The backend shop; an unknown entry fails with 404 and too little balance with 409, as
    /// offline.
    /// </summary>
    public class ShopApiClient : IShopApiClient
    {
        private readonly IApiClient _api;

        public ShopApiClient(IApiClient api)
        {
            _api = api;
        }

        public Task<ShopOfferDto> GetOffer() => _api.Get<ShopOfferDto>("shop/offer");

        public Task<PurchaseResultDto> Purchase(Guid shopItemId) => _api.Post<PurchaseResultDto>("shop/purchase", new { shopItemId });
    }
}
