using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Hellmets.Services.Exceptions;
using Hellmets.Services.Interfaces;
using Newtonsoft.Json;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// JSON over HTTP to the backend with the platform's bearer token on every request.
    /// </summary>
    public class ApiClient : IApiClient
    {
        private readonly HttpClient _http;
        private readonly IPlatformApiClient _platform;

        public ApiClient(string baseUrl, IPlatformApiClient platform)
        {
            _http = CreateHttpClient(baseUrl);
            _platform = platform;
        }

        public async Task<T> Get<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(await Send(HttpMethod.Get, path, null));
        }

        public async Task<T> Post<T>(string path, object body = null)
        {
            return JsonConvert.DeserializeObject<T>(await Send(HttpMethod.Post, path, body));
        }

        public Task Post(string path, object body = null)
        {
            return Send(HttpMethod.Post, path, body);
        }

        private async Task<string> Send(HttpMethod method, string path, object body)
        {
            // A token is requested for every call; none is cached here. ConfigureAwait(false)
            // means the rest of Send may run off the calling thread.
            string token = await _platform.GetAccessTokenAsync().ConfigureAwait(false);
            return await Send(_http, method, path, body, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Relative paths need the base address to end with a slash.
        /// </summary>
        internal static HttpClient CreateHttpClient(string baseUrl)
        {
            // Without the slash, a relative path replaces the last segment of the base: a base
            // ending in "/v1" plus "match" would lose "v1".
            return new HttpClient { BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/") };
        }

        /// <summary>
        /// Returns the response body; a failed status throws ApiException with the body as message.
        /// </summary>
        internal static async Task<string> Send(HttpClient http, HttpMethod method, string path, object body, string token)
        {
            using HttpRequestMessage request = new HttpRequestMessage(method, path);
            // With a null token, the request goes out with no Authorization header.
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body != null)
            {
                // Without a body there is no content at all, even on POST.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status check so that a failure can carry it.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // When the body is empty, the reason phrase becomes the message instead.
                throw new ApiException(string.IsNullOrEmpty(text) ? response.ReasonPhrase : text, (int)response.StatusCode, path);
            }
            return text;
        }
    }
}
