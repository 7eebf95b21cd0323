using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Network;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Intel.DSA.CommonCore.Controllers.Network
{
    /// <summary>
    /// Sends telemetry requests through the system proxy, with the user agent set once per run.
    /// </summary>
    public class TelemetryNetworkController
    {
        private readonly ILogging _logging;
        private UserAgent _userAgent;

        public TelemetryNetworkController(ILogging logging)
        {
            _logging = logging;
        }

        /// <summary>
        /// Sets the user agent once; false when one was set before, which is kept.
        /// </summary>
        public bool SetUserAgent(UserAgent userAgent)
        {
            if (_userAgent != null)
            {
                return false;
            }

            _userAgent = userAgent;
            return true;
        }

        public UserAgent GetUserAgent()
        {
            return _userAgent;
        }

        /// <summary>
        /// Sends a GET request. True on a success status; otherwise logs a warning and returns
        /// false. Exceptions reach the caller.
        /// </summary>
        public async Task<bool> SendGetRequest(Uri requestUri)
        {
            using (var handler = new HttpClientHandler { Proxy = new DynamicProxy() })
            using (var client = new HttpClient(handler))
            {
                if (_userAgent != null)
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", _userAgent.ToString());
                }

                using (var response = await client.GetAsync(requestUri))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }

                    _logging.TraceWarning($"GET {requestUri} returned {(int)response.StatusCode} {response.StatusCode}", GetType(), nameof(SendGetRequest));
                    return false;
                }
            }
        }
    }
}
