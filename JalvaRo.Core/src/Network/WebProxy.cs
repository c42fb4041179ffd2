using System;

namespace JalvaRo.Network
{
    /// <summary>
    /// Proxy given to HttpClientHandler when a proxy string is configured.
    /// </summary>
    class WebProxy : System.Net.IWebProxy
    {
        private readonly Uri _proxy;

        public WebProxy(string proxy)
        {
            // The proxy is given as ip:port, or as a URI that names its scheme; new Uri throws
            // UriFormatException for anything else, so bad input fails at construction.
            _proxy = new Uri(proxy.Contains("://") ? proxy : "http://" + proxy);
        }

        public System.Net.ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            if (!string.IsNullOrWhiteSpace(destination.ToString()))
            {
                return _proxy;
            }
            return new Uri("");
        }

        public bool IsBypassed(Uri host)
        {
            // Only an empty host goes around the proxy.
            if (string.IsNullOrWhiteSpace(host.ToString()))
            {
                return true;
            }
            return false;
        }
    }
}
