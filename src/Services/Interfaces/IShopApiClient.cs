using System;
using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The skin shop: the current offer and buying one of its entries with coins.
    /// </summary>
    public interface IShopApiClient
    {
        Task<ShopOfferDto> GetOffer();
        Task<PurchaseResultDto> Purchase(Guid shopItemId);
    }
}
