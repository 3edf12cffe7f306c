/*
 * Rewrites each outgoing request URI so the configured base path comes before the request's own
 * path, then passes the request on; only scheme, host, port, path and query are carried over.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Fentania.Common.Connections.DelegatingHandlers {
    /// <summary>
    /// Inserts the configured path in front of each request path, keeping the query.
    /// </summary>
    internal sealed class SubDirectoryHandler : DelegatingHandler {
        private readonly Uri _uri;

        /// <summary>
        /// With this constructor InnerHandler must be assigned before the first send.
        /// </summary>
        public SubDirectoryHandler(Uri uri) => _uri = uri;

        public SubDirectoryHandler(HttpMessageHandler innerHandler, Uri uri) : base(innerHandler) => _uri = uri;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            if (request.RequestUri == null) {
                throw new ArgumentNullException(nameof(request));
            }
            // With a base path of /api/ and a request to /items?id=1, the trailing slash is
            // trimmed, giving the path /api/items with the query id=1 kept.
            request.RequestUri = new UriBuilder {
                Scheme = request.RequestUri.Scheme,
                Host   = request.RequestUri.Host,
                Port   = request.RequestUri.Port,
                Path   = _uri.AbsolutePath.TrimEnd('/') + request.RequestUri.AbsolutePath,
                Query  = request.RequestUri.Query,
            }.Uri;

            return base.SendAsync(request, cancellationToken);
        }
    }
}
