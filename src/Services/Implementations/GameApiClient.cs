using System;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// Player data and skins from the backend; the events are posted to the main thread like the
    /// offline client's.
    /// </summary>
    public class GameApiClient : IGameApiClient
    {
        private readonly IPlatformApiClient _platform;
        private readonly IApiClient _api;
        private bool _initialized;

        public event Action OnConnectedToServices;
        public event Action<InitPlayerData> OnPlayerDataLoaded;

        public GameApiClient(IPlatformApiClient platform, IApiClient api)
        {
            _platform = platform;
            _api = api;
        }

        public bool IsInitialized => _initialized;

        /// <summary>
        /// Signs in; a second Init raises no further OnConnectedToServices until Stop.
        /// </summary>
        public async Task Init()
        {
            if (_initialized)
                return;
            await _platform.GetAccessTokenAsync();
            _initialized = true;
            UnityMainThread.Post(() => OnConnectedToServices?.Invoke());
        }

        public Task Stop()
        {
            _initialized = false;
            return Task.CompletedTask;
        }

        public async Task GetInitPlayerData()
        {
            InitPlayerData data = await _api.Get<InitPlayerData>("player/init");
            UnityMainThread.Post(() => OnPlayerDataLoaded?.Invoke(data));
        }

        /// <summary>
        /// The backend refuses a skin part the player does not own (409).
        /// </summary>
        public Task<SkinDataDto> SetSkin(SkinDataDto skinData)
        {
            return _api.Post<SkinDataDto>("player/skin", skinData);
        }
    }
}
