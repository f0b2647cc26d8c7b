using System.Threading.Tasks;
using Hellmets.Services.Models.Platform;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Sign-in to the platform: the access token for the other clients and the player's profile.
    /// </summary>
    public interface IPlatformApiClient
    {
        Task<string> GetAccessTokenAsync();
        Task<PlayerDto> GetProfile();
    }
}
