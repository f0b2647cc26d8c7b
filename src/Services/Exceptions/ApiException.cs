using System;

namespace Hellmets.Services.Exceptions
{
    /// <summary>
    /// A backend call answered with a failed status.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message, int statusCode, string endpoint) : base(message)
        {
            StatusCode = statusCode;
            Endpoint = endpoint;
        }

        public int StatusCode { get; }
        public string Endpoint { get; }
    }
}
