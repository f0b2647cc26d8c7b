using System.Threading.Tasks;

namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// One shared authenticated JSON client for the backend; a failed status throws ApiException.
    /// </summary>
    public interface IApiClient
    {
        Task<T> Get<T>(string path);
        Task<T> Post<T>(string path, object body = null);
        Task Post(string path, object body = null);
    }
}
