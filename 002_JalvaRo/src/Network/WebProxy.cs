using System;

namespace JalvaRo.Network
{
    /// <summary>
    /// Proxy given to HttpClientHandler when a proxy string is configured.
    /// </summary>
    class WebProxy : System.Net.IWebProxy
    {
        private readonly string _proxy;

        public WebProxy(string proxy)
        {
            _proxy = proxy;
            // new Uri throws UriFormatException unless the string is an absolute URI, so bad input
            // fails at construction.
            GetProxy(new Uri(proxy));
        }

        public System.Net.ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            if (!string.IsNullOrWhiteSpace(destination.ToString()))
            {
                return destination;
            }
            return new Uri("");
        }

        public bool IsBypassed(Uri host)
        {
            if (!string.IsNullOrWhiteSpace(host.ToString()))
            {
                return true;
            }
            return false;
        }
    }
}
