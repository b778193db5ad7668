/*
 * A Kestrel server on 127.0.0.1 at a port chosen at run time, answering every request with the
 * test's own handler; and a handler that counts the requests passing through it.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;

    public sealed class LoopbackServer : IAsyncDisposable
    {
        private readonly WebApplication m_App;

        private LoopbackServer(WebApplication app)
        {
            m_App = app;
        }

        public string Url => m_App.Urls.First() + "/";

        public static async Task<LoopbackServer> StartAsync(RequestDelegate handler)
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Clearing the log providers keeps server logging out of the test output.
            builder.Logging.ClearProviders();
            // Port 0 lets the system pick a free port, so servers of tests running at once don't
            // clash.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            app.Run(handler);
            await app.StartAsync();
            return new LoopbackServer(app);
        }

        /// <summary>
        /// A loopback URL where nothing listens.
        /// </summary>
        public static string ClosedUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping frees the port, so nothing listens there unless another process takes it
            // meanwhile.
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        public ValueTask DisposeAsync() => m_App.DisposeAsync();
    }

    public class CountingHandler : DelegatingHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counted before passing on, so attempts that throw count as well; Calls is a field so
            // that Interlocked can take it by ref when requests overlap.
            Interlocked.Increment(ref Calls);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
