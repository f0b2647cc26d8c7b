/*
 * Offers a single fixed skin, Prototype at 500 coins, and sells it against the balance in
 * OfflineState, so a purchase changes the same balance and skin set that the state object holds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Hellmets.Services.Exceptions;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineShopApiClient : IShopApiClient
    {
        private const string TestSkinName = "Prototype";
        private const int TestPrice = 500;

        // GetOffer liefert immer denselben Eintrag, daher muss Purchase denselben Schluessel
        // akzeptieren -- sonst wuerde der Offline-Kauf nie gelingen.
        private static readonly Guid TestEntryId = new Guid("11111111-1111-1111-1111-111111111111");

        private readonly OfflineState _state;

        public OfflineShopApiClient(OfflineState state)
        {
            _state = state;
        }

        /// <summary>
        /// Owned is read from the state on each call, so it turns true after a successful Purchase.
        /// </summary>
        public Task<ShopOfferDto> GetOffer()
        {
            return Task.FromResult(new ShopOfferDto
            {
                Balance = _state.Balance,
                Items = new List<ShopEntryDto>
                {
                    new ShopEntryDto
                    {
                        Id = TestEntryId,
                        SkinName = TestSkinName,
                        Price = TestPrice,
                        Owned = _state.OwnedSkins.Contains(TestSkinName),
                        AvailableTo = null
                    }
                }
            });
        }

        /// <summary>
        /// Checks run in a fixed order. An unknown id gives 404. An owned skin returns the current
        /// balance without charging. Too little balance gives 409. Otherwise the price is deducted
        /// and the skin added. With the default state, Prototype is already owned, so a purchase
        /// just returns 5000. These ApiExceptions are thrown at the call, not as a faulted task.
        /// </summary>
        public Task<PurchaseResultDto> Purchase(Guid shopItemId)
        {
            if (shopItemId != TestEntryId)
                throw new ApiException("Dieses Angebot gibt es nicht mehr.", 404, "shop/purchase");

            if (_state.OwnedSkins.Contains(TestSkinName))
                return Task.FromResult(new PurchaseResultDto { Balance = _state.Balance, SkinName = TestSkinName });

            if (_state.Balance < TestPrice)
                throw new ApiException("Dafuer reicht dein Guthaben nicht.", 409, "shop/purchase");

            _state.Balance -= TestPrice;
            _state.OwnedSkins.Add(TestSkinName);
            return Task.FromResult(new PurchaseResultDto { Balance = _state.Balance, SkinName = TestSkinName });
        }
    }
}
