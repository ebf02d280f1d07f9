using Amazon.Runtime;
using System;
using System.Net;
using System.Net.Http;

namespace Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Builds the HttpClients of an S3 client that talks to a custom endpoint (see
    /// <see cref="S3StorageHelper.CreateClient"/>). A factory set in the client config makes the SDK
    /// skip its own client settings, so this one applies them from the config: proxy and its
    /// credentials, redirects, connections per server, connect and request timeouts. Bodies are not
    /// decompressed, so sizes and checksums stay those of the stored object.
    /// </summary>
    internal sealed class S3HttpClientFactory : HttpClientFactory
    {
        public override HttpClient CreateHttpClient(IClientConfig clientConfig)
        {
            ArgumentNullException.ThrowIfNull(clientConfig);

            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = clientConfig.AllowAutoRedirect,
                AutomaticDecompression = DecompressionMethods.None
            };

            if (clientConfig.MaxConnectionsPerServer.HasValue)
                handler.MaxConnectionsPerServer = clientConfig.MaxConnectionsPerServer.Value;

            if (clientConfig.ConnectTimeout.HasValue)
                handler.ConnectTimeout = clientConfig.ConnectTimeout.Value;

            var proxy = clientConfig.GetWebProxy();
            if (proxy != null)
            {
                if (clientConfig.ProxyCredentials != null)
                    proxy.Credentials = clientConfig.ProxyCredentials;
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            var httpClient = new HttpClient(handler, disposeHandler: true);
            if (clientConfig.Timeout.HasValue)
                httpClient.Timeout = clientConfig.Timeout.Value;

            return httpClient;
        }
    }
}
