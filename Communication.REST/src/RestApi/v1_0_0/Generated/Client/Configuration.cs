using System;
using System.Collections.Generic;
using System.Net.Security;

namespace Communication.REST.RestApi.v1_0_0.Generated.Client
{
    /// <summary>
    /// Settings one generated Api class sends its requests with: base path, bearer token, API keys,
    /// timeout and the server certificate check.
    /// </summary>
    internal interface IReadableConfiguration
    {
        string BasePath { get; }

        string AccessToken { get; }

        /// <summary>Timeout of one request in milliseconds.</summary>
        int Timeout { get; }

        string DateTimeFormat { get; }

        RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; }

        IReadOnlyDictionary<string, string> ApiKeyPrefix { get; }

        string GetApiKeyWithPrefix(string apiKeyIdentifier);
    }

    /// <summary>
    /// Settings of the generated REST client, merged over <see cref="GlobalConfiguration.Instance"/>
    /// by the Api classes.
    /// </summary>
    internal class Configuration : IReadableConfiguration
    {
        private readonly Dictionary<string, string> _apiKeyPrefix = new();

        /// <summary>
        /// Turns an HTTP error status, or a transport failure (status 0), into an <see cref="ApiException"/>.
        /// </summary>
        public static readonly ExceptionFactory DefaultExceptionFactory = (methodName, response) =>
        {
            int status = (int)response.StatusCode;
            if (status >= 400)
            {
                return new ApiException(status, $"Error calling {methodName}: {response.RawContent}", response.RawContent);
            }

            if (status == 0)
            {
                return new ApiException(status, $"Error calling {methodName}: {response.ErrorText}", response.ErrorText);
            }

            return null;
        };

        public string BasePath { get; set; }

        public string AccessToken { get; set; }

        public int Timeout { get; set; } = 100_000;

        public string DateTimeFormat { get; set; } = "o";

        public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }

        public IReadOnlyDictionary<string, string> ApiKeyPrefix => _apiKeyPrefix;

        public void AddApiKeyPrefix(string key, string value)
        {
            _apiKeyPrefix[key] = value;
        }

        /// <summary>
        /// The header value stored for the key name. The callers store the whole key as its
        /// "prefix" (no separate key part), so it is sent as stored.
        /// </summary>
        public string GetApiKeyWithPrefix(string apiKeyIdentifier)
        {
            return _apiKeyPrefix.TryGetValue(apiKeyIdentifier, out string prefix) ? prefix : null;
        }

        /// <summary>
        /// Settings of <paramref name="second"/> win; what it leaves unset comes from <paramref name="first"/>.
        /// </summary>
        public static IReadableConfiguration MergeConfigurations(IReadableConfiguration first, IReadableConfiguration second)
        {
            if (second == null)
            {
                return first ?? GlobalConfiguration.Instance;
            }

            var config = new Configuration
            {
                BasePath = second.BasePath ?? first?.BasePath,
                AccessToken = second.AccessToken ?? first?.AccessToken,
                Timeout = second.Timeout,
                DateTimeFormat = second.DateTimeFormat ?? first?.DateTimeFormat,
                RemoteCertificateValidationCallback = second.RemoteCertificateValidationCallback ?? first?.RemoteCertificateValidationCallback
            };

            foreach (IReadableConfiguration source in new[] { first, second })
            {
                if (source == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, string> pair in source.ApiKeyPrefix)
                {
                    config._apiKeyPrefix[pair.Key] = pair.Value;
                }
            }

            return config;
        }
    }

    /// <summary>
    /// Process-wide defaults every Api class merges its own configuration over.
    /// </summary>
    internal static class GlobalConfiguration
    {
        public static IReadableConfiguration Instance { get; set; } = new Configuration();
    }
}
