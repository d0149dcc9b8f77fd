using System;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// Version-independent settings of a REST API implementation: base path, bearer token (JWT),
    /// API key and request timeout.
    /// </summary>
    internal sealed class ApiConfiguration
    {
        public ApiConfiguration(string basePath, string accessToken)
        {
            BasePath = basePath;
            AccessToken = accessToken;
        }

        /// <summary>
        /// A copy of <paramref name="configuration"/> carrying <paramref name="accessToken"/>.
        /// </summary>
        public ApiConfiguration(ApiConfiguration configuration, string accessToken)
            : this(configuration.BasePath, accessToken)
        {
            ApiKey = configuration.ApiKey;
            Timeout = configuration.Timeout;
        }

        public string BasePath { get; }

        public string AccessToken { get; }

        public string ApiKey { get; set; }

        /// <summary>Timeout of one request; default means the client's default.</summary>
        public TimeSpan Timeout { get; set; }

        public ApiConfiguration Clone()
        {
            return new ApiConfiguration(this, AccessToken);
        }

        public ApiConfiguration CloneWithTimeout(TimeSpan timeout)
        {
            ApiConfiguration clone = Clone();
            clone.Timeout = timeout;
            return clone;
        }
    }
}
