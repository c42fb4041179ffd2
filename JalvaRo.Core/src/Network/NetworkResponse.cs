using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalvaRo.Network
{
    /// <summary>
    /// Defines an interface for an HTTP response.
    /// </summary>
    interface INetworkResponse
    {
        /// <summary>
        /// Gets response HTTP status code.
        /// </summary>
        int StatusCode { get; }

        /// <summary>
        /// Gets the HTTP response from the server.
        /// </summary>
        string Response { get; }

        /// <summary>
        /// Gets the URI we are sending to
        /// </summary>
        Uri Uri { get; }
    }

    /// <summary>
    /// Wraps an HttpResponseMessage that is null after a transport error. In that case StatusCode
    /// is 0 and Response is null.
    /// </summary>
    class NetworkResponse : INetworkResponse
    {
        private HttpResponseMessage response;
        private string _responseStr = null;

        private Uri _uri = null;
        public Uri Uri
        {
            get
            {
                // A URI set by OverrideUri takes precedence over the request's own.
                return (_uri ?? response?.RequestMessage?.RequestUri);
            }
        }

        public int StatusCode => (response != null) ? (int)response.StatusCode : 0;

        public string Response
        {
            get
            {
                // The body is read once and cached. .Result blocks the caller until it is read,
                // and ConfigureAwait(false) keeps the read from needing the blocked context.
                if (_responseStr == null)
                    _responseStr = GetStringResponseAsync().Result;
                return _responseStr;
            }
        }

        public NetworkResponse(HttpResponseMessage response)
        {
            this.response = response;
        }

        public NetworkResponse OverrideUri(Uri uri)
        {
            _uri = uri;
            return this;
        }

        async Task<string> GetStringResponseAsync()
        {
            if (_responseStr == null && response != null)
            {
                _responseStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            return _responseStr;
        }
    }
}
