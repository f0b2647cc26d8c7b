/*
 * Returns a fixed access token string and a fixed profile with the User role instead of contacting
 * the platform, so offline code paths that need a token or a profile still receive values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.Platform;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflinePlatformApiClient : IPlatformApiClient
    {
        private readonly OfflineState _state;

        public OfflinePlatformApiClient(OfflineState state)
        {
            _state = state;
        }

        public Task<string> GetAccessTokenAsync()
        {
            return Task.FromResult("offline-mock-token");
        }

        public Task<PlayerDto> GetProfile()
        {
            return Task.FromResult(new PlayerDto
            {
                Subject = "offline-player",
                Roles = new List<string> { "User" }
            });
        }
    }
}
