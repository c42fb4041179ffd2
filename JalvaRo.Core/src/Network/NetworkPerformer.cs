using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalvaRo.Network
{
    /// <summary>
    /// Defines the HTTP request methods.
    /// </summary>
    enum HTTPMethod
    {
        POST,
        GET
    }

    /// <summary>
    /// Defines an interface for performing HTTP requests.
    /// </summary>
    interface INetworkPerformer : IDisposable
    {
        /// <summary>
        /// Performs an HTTP request.
        /// </summary>
        /// <param name="type">HTTP request method</param>
        /// <param name="uri">URI of the target server</param>
        /// <param name="headers">any headers that should be included - e.g. "Accept-Encoding:gzip,deflate,sdch"</param>
        /// <param name="content">Bytes used as the HTTP content</param>
        /// <returns>An HTTP response to the request</returns>
        Task<INetworkResponse> PerformRequest(HTTPMethod type, Uri uri, IDictionary<string, string> headers = null, byte[] content = null);
    }

    /// <summary>
    /// One HttpClient is held for the instance's lifetime. Disposing this instance disposes the
    /// client and its handler.
    /// </summary>
    class NetworkPerformer : INetworkPerformer
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkPerformer"/> class.
        /// </summary>
        /// <param name="timeout">The time until the request times out</param>
        /// <param name="userAgent">Custom user agent - null uses default</param>
        /// <param name="proxy">Proxy for HTTP requests (ip:port). If null, SDK uses default proxy provided by the OS.</param>
        public NetworkPerformer(TimeSpan timeout, string userAgent, string proxy)
        {
            var handler = new HttpClientHandler();
            // With no proxy string, the handler keeps its default proxy behaviour.
            if (!string.IsNullOrEmpty(proxy))
            {
                // If the proxy is not specified, use default proxy provided by the OS.
                // Use client-supplier proxy server
                handler.Proxy = new WebProxy(proxy);
                handler.UseProxy = true;
            }

            // The timeout applies to every request. When it expires, an exception is raised; it is
            // caught below and returned as status 0.
            _httpClient = new HttpClient(handler)
            {
                Timeout = timeout,
            };

            if (!string.IsNullOrEmpty(userAgent))
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            }
        }
        public void Dispose()
        {
            _httpClient.Dispose();
        }
        /// <summary>
        /// Transport errors are not thrown to the caller. Any exception is logged and becomes a
        /// response with StatusCode 0 that carries the request URI.
        /// </summary>
        public async Task<INetworkResponse> PerformRequest(HTTPMethod type, Uri uri, IDictionary<string, string> headers = null, byte[] content = null)
        {
            try
            {
                switch (type)
                {
                    case HTTPMethod.GET:
                        // add additional headers (if they exist)
                        Dictionary<string, string> prev_headers = null;
                        // Extra headers are added to DefaultRequestHeaders only for this call. The
                        // saved defaults are restored afterwards, with multiple values joined by
                        // ";".
                        if (headers != null)
                        {
                            // save the original default headers added in the construction function
                            prev_headers = new Dictionary<string, string>();
                            foreach (var header in _httpClient.DefaultRequestHeaders)
                            {
                                prev_headers.Add(header.Key, string.Join(";", header.Value));
                            }

                            foreach (var header in headers)
                            {
                                _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                            }
                        }

                        HttpResponseMessage resp;
                        try
                        {
                            resp = await _httpClient.GetAsync(uri);
                        }
                        finally
                        {
                            // remove the additional headers from the headers collection, also when
                            // the request failed
                            if (prev_headers != null)
                            {
                                // reset the default headers
                                _httpClient.DefaultRequestHeaders.Clear();
                                foreach (var header in prev_headers)
                                {
                                    _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                                }
                            }
                        }

                        return new NetworkResponse(resp);

                    case HTTPMethod.POST:
                        // ByteArrayContent throws on null content, and that exception ends as a
                        // status 0 response.
                        var post_data = new ByteArrayContent(content);

                        // add additional headers (if they exist)
                        if (headers != null)
                        {
                            foreach (var header in headers)
                            {
                                // Headers go on the content because Content-Type is a content
                                // header. HttpClient rejects it among request headers.
                                post_data.Headers.Add(header.Key, header.Value);
                            }
                        }

                        return new NetworkResponse(await _httpClient.PostAsync(uri, post_data));
                }
            }
            catch(System.Exception e)
            {
                Logger.Warn($"PerformRequest - uri: {uri}\nError: {e.Message}");
            }

            // Also reached for any HTTPMethod value without a case.
            return new NetworkResponse(null).OverrideUri(uri);
        }
    }
}
