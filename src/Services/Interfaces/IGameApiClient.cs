using System;
using System.Threading.Tasks;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Player data and skins; results arrive through the events on the main thread.
    /// </summary>
    public interface IGameApiClient
    {
        event Action OnConnectedToServices;
        event Action<InitPlayerData> OnPlayerDataLoaded;
        bool IsInitialized { get; }
        Task Init();
        Task Stop();
        Task GetInitPlayerData();
        Task<SkinDataDto> SetSkin(SkinDataDto skinData);
    }
}
