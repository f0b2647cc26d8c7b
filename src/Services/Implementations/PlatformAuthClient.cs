using System;
using System.Net.Http;
using System.Threading.Tasks;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.Platform;
using Newtonsoft.Json;
using Steamworks;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// Signs in with the local Steam id for an access token and keeps it for the session.
    /// </summary>
    public class PlatformAuthClient : IPlatformApiClient
    {
        private readonly HttpClient _http;
        private Task<string> _token;

        public PlatformAuthClient(string baseUrl)
        {
            _http = ApiClient.CreateHttpClient(baseUrl);
        }

        /// <summary>
        /// Signs in on the first call; a failed sign-in is tried again on the next call.
        /// </summary>
        public Task<string> GetAccessTokenAsync()
        {
            if (_token == null || _token.IsFaulted || _token.IsCanceled)
            {
                _token = SignIn();
            }
            return _token;
        }

        public async Task<PlayerDto> GetProfile()
        {
            string token = await GetAccessTokenAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<PlayerDto>(await ApiClient.Send(_http, HttpMethod.Get, "auth/profile", null, token).ConfigureAwait(false));
        }

        /// <summary>
        /// Signs in as the Steam user; without Steam it fails.
        /// </summary>
        private async Task<string> SignIn()
        {
            if (!SteamManager.Initialized)
            {
                throw new InvalidOperationException("Anmeldung ist ohne Steam nicht moeglich.");
            }
            var body = new { SteamId = SteamUser.GetSteamID().m_SteamID, Name = SteamFriends.GetPersonaName() };
            string text = await ApiClient.Send(_http, HttpMethod.Post, "auth/steam", body, null).ConfigureAwait(false);
            return JsonConvert.DeserializeAnonymousType(text, new { Token = string.Empty }).Token;
        }
    }
}
