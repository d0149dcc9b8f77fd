using System;
using System.Buffers;
using System.Text.RegularExpressions;

namespace Communication.REST.Utils
{
    /// <summary>
    /// Utility class for training center logic.
    /// </summary>
    public static partial class TrainingCenterUtil
    {
        #region Fields

        private const string TRAEFIK_PRODUCTION = "ci-traefik-p.container.example";
        private const string TRAEFIK_STAGING = "ci-traefik-s.container.example";
        public const ushort ROUTING_PORT = 443;

        #endregion

        #region Methods

        /// <summary>
        /// The pattern is not anchored at the end, so text after the domain still matches; the
        /// leading .* allows any prefix, for example "x.ci-training12-p.abc.container.example".
        /// </summary>
        [GeneratedRegex(".*ci-training\\d+-p\\.[a-z]+\\.(container\\.example)")]
        private static partial Regex ProductionTargetRegex();

        [GeneratedRegex(".*ci-training\\d+-s\\.[a-z]+\\.(container\\.example)")]
        private static partial Regex StagingTargetRegex();

        /// <summary>
        /// Tries to match a hostname to the training center naming schema.
        /// </summary>
        /// <param name="hostname">The hostname to test.</param>
        /// <param name="type">If the match is successfull, this will contain information about the tested server type.</param>
        /// <returns>True, if the hostname matches the training center naming schema.</returns>
        public static bool IsTrainingCenterTarget(string hostname, out TrainingCenterType type)
        {
            // A null, empty or whitespace-only hostname is a plain non-match with type None and
            // never reaches the regexes.
            if (string.IsNullOrEmpty(hostname?.Trim()))
            {
                type = TrainingCenterType.None;
                return false;
            }

            // Production is tested first; the -p and -s markers differ, so one hostname can
            // satisfy only one pattern.
            if (ProductionTargetRegex().IsMatch(hostname))
            {
                type = TrainingCenterType.Production;
                return true;
            }

            if (StagingTargetRegex().IsMatch(hostname))
            {
                type = TrainingCenterType.Staging;
                return true;
            }

            type = TrainingCenterType.None;
            return false;
        }

        /// <summary>
        /// Gets a routing uri for a training center REST API call.
        /// </summary>
        /// <param name="containerHostname">The container hostname the request should be routed to.</param>
        /// <param name="backendType">The training center backend (production or staging).</param>
        /// <param name="apiBasePath">The REST API base path.</param>
        /// <returns>A string containing the routing uri.</returns>
        public static string GetContainerRestApiRoute(string containerHostname, TrainingCenterType backendType, string apiBasePath)
        {
            // apiBasePath must not be null; a missing leading slash is added so "api/v1" becomes
            // "/api/v1" and is not glued onto "rest-api".
            if (!apiBasePath.StartsWith("/"))
            {
                apiBasePath = "/" + apiBasePath;
            }

            string trainingCenterBackend = GetTrainingCenterBackend(backendType);

            return new UriBuilder("https", trainingCenterBackend, ROUTING_PORT, $"/{containerHostname}/rest-api" + apiBasePath).Uri.ToString();
        }

        /// <summary>
        /// Gets a routing uri for a training center websocket connection.
        /// </summary>
        /// <param name="containerHostname">The container hostname the request should be routed to.</param>
        /// <param name="port">The port of the backend to route to.</param>
        /// <param name="backendType">The training center backend (production or staging).</param>
        /// <returns>A string containing the routing uri.</returns>
        public static string GetContainerWebsocketRoute(string containerHostname, int port, TrainingCenterType backendType)
        {
            string trainingCenterBackend = GetTrainingCenterBackend(backendType);
            // The device port travels in the path, not the URI port, because all traffic goes
            // through the router on port 443.
            return new UriBuilder("wss", trainingCenterBackend, ROUTING_PORT, $"/{containerHostname}/websocket/{port}/").Uri.ToString();
        }

        /// <summary>
        /// Gets the hostname of the Route.
        /// </summary>
        /// <param name="type">The training center backend (production or staging).</param>
        /// <returns>The server name.</returns>
        /// <exception cref="ArgumentOutOfRangeException">The given training center type is not supported.</exception>
        public static string GetTrainingCenterBackend(TrainingCenterType type)
        {
            // None or any other value throws, so callers must resolve a real backend type first.
            return type switch
            {
                TrainingCenterType.Production => TRAEFIK_PRODUCTION,
                TrainingCenterType.Staging => TRAEFIK_STAGING,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, $"Invalid training center backend!")
            };
        }

        #endregion
    }
}
