using System;
using System.Net;

namespace Intel.DSA.CommonCore.Controllers.Network
{
    /// <summary>
    /// Every member calls WebRequest.GetSystemWebProxy at call time, so the system proxy settings
    /// current at each call apply. Credentials set on it are kept, and used for every call.
    /// </summary>
    public class DynamicProxy : IWebProxy
    {
        private ICredentials _credentials;

        public static IWebProxy Proxy
        {
            get
            {
                return WebRequest.GetSystemWebProxy();
            }
        }
        public ICredentials Credentials
        {
            get
            {
                return _credentials ?? Proxy.Credentials;
            }
            set
            {
                _credentials = value;
            }
        }

        public Uri GetProxy(Uri destination)
        {
            return Proxy.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return Proxy.IsBypassed(host);
        }
    }
}
