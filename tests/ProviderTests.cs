/*
 * ApiClientDataProvider through the pipeline it builds itself, against a loopback server.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Xunit;

    /// <summary>
    /// Each test starts its own LoopbackServer and disposes it with await using, so servers and
    /// providers never carry over between tests.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// The first Initialize argument is null and only the service URL is set;
        /// maxConcurrentRequests goes to the constructor, and the cap tests pass 2 or 3.
        /// </summary>
        private static ApiClientDataProvider Provider(string url, int maxConcurrentRequests = -1)
        {
            var provider = new ApiClientDataProvider(maxConcurrentRequests);
            provider.Initialize(null, serviceUrl: url);
            return provider;
        }

        /// <summary>
        /// Copying the content type and body back makes the response exactly what the client
        /// serialized.
        /// </summary>
        private static async Task Echo(HttpContext context)
        {
            context.Response.ContentType = context.Request.ContentType;
            await context.Request.Body.CopyToAsync(context.Response.Body);
        }

        [Fact]
        public async Task GetDataAsync_ReadsJson()
        {
            // The JSON array of two objects must come back as a List<BaseUserModel> with its order
            // kept.
            await using var server = await LoopbackServer.StartAsync(context => context.Response.WriteAsJsonAsync(new[] { new { name = "ann" }, new { name = "bob" } }));
            using var provider = Provider(server.Url);

            var users = await provider.GetDataAsync<List<BaseUserModel>>("api/users");

            Assert.Equal(new[] { "ann", "bob" }, users.Select(user => user.Name));
        }

        [Fact]
        public async Task PostDataAndReadAsync_RoundTripsTheData_AndPostsAnEmptyObjectForNull()
        {
            await using var server = await LoopbackServer.StartAsync(Echo);
            using var provider = Provider(server.Url);

            var user = await provider.PostDataAndReadAsync<BaseUserModel, BaseUserModel>("echo", new BaseUserModel { Name = "ann" });

            Assert.Equal("ann", user.Name);
            // A null payload is sent as an empty JSON object, so the echo returns "{}".
            Assert.Equal("{}", await provider.PostDataAndReadStringAsync("echo", null));
        }

        [Fact]
        public async Task PostDataAsync_IsTrueOn200()
        {
            // The handler writes nothing, so the response is a 200 with an empty body and
            // PostDataAsync judges by status alone.
            await using var server = await LoopbackServer.StartAsync(context => Task.CompletedTask);
            using var provider = Provider(server.Url);

            Assert.True(await provider.PostDataAsync("api/users", new BaseUserModel { Name = "ann" }));
        }

        [Fact]
        public async Task PutAsyncAndDeleteAsync_ReachTheServerWithTheirVerbs()
        {
            // The server answers with the request method, which shows the verb each call used.
            await using var server = await LoopbackServer.StartAsync(context => context.Response.WriteAsync(context.Request.Method));
            using var provider = Provider(server.Url);

            var put = await provider.PutAsync("api/users/ann", new StringContent("{}"));
            var delete = await provider.DeleteAsync("api/users/ann");

            Assert.Equal("PUT", await put.Content.ReadAsStringAsync());
            Assert.Equal("DELETE", await delete.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Initialize_SendsTheApiKey_AndTheFormattersAccept_AndReadsWithTheFormatter()
        {
            // The reply is XML wrapped in the serialization element that XmlMediaTypeFormatter
            // reads as a string, with the Accept and ApiKey request headers joined by "|".
            await using var server = await LoopbackServer.StartAsync(context =>
            {
                context.Response.ContentType = "application/xml";
                context.Response.Headers["X-Server"] = "loopback";
                return context.Response.WriteAsync($"<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">{context.Request.Headers.Accept}|{context.Request.Headers["ApiKey"]}</string>");
            });
            using var provider = new ApiClientDataProvider();
            provider.Initialize(null, new XmlMediaTypeFormatter(), "key6", server.Url);

            // The expected text is the formatter's two media types as the Accept header, then the
            // key.
            Assert.Equal("application/xml, text/xml|key6", await provider.GetDataAsync<string>("data"));
            // GetAllHeaders maps each response header name to its values, and a null response
            // gives null.
            Assert.Equal(new[] { "loopback" }, provider.GetAllHeaders(await provider.GetAsync("data"))["X-Server"]);
            Assert.Null(provider.GetAllHeaders(null));

            // Concurrent first requests on fresh providers all go out fully set up.
            for (var i = 0; i < 1000; i++)
            {
                using var fresh = new ApiClientDataProvider();
                fresh.Initialize(null, new XmlMediaTypeFormatter(), "key6", server.Url);
                // Eight parallel first requests on each of 1000 fresh providers must all carry
                // both Accept and the key, so no request may leave before setup is complete.
                Assert.All(await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => fresh.GetDataAsync<string>("data")))), answer => Assert.Equal("application/xml, text/xml|key6", answer));
            }
        }

        [Fact]
        public async Task AddDefaultHeaders_AddsOnce_ReplacesAChangedValue_AndRefusesAcceptAndEmptyEntries()
        {
            await using var server = await LoopbackServer.StartAsync(context => context.Response.WriteAsync(context.Request.Headers["X-Test"].ToString()));
            using var provider = Provider(server.Url);

            // The result is true only when a header changes: the first add gives true, the same
            // value gives false, and a new value replaces the old one and gives true.
            Assert.True(provider.AddDefaultHeaders(new KeyValuePair<string, string>("X-Test", "a")));
            Assert.False(provider.AddDefaultHeaders(new KeyValuePair<string, string>("X-Test", "a")));
            Assert.Equal("a", await provider.GetStringAsync("headers", CancellationToken.None));
            Assert.True(provider.AddDefaultHeaders(new KeyValuePair<string, string>("X-Test", "b")));
            Assert.Equal("b", await provider.GetStringAsync("headers", CancellationToken.None));
            // A call made only of an Accept entry, an empty name and an empty value is refused and
            // returns false.
            Assert.False(provider.AddDefaultHeaders(
                new KeyValuePair<string, string>("Accept", "text/plain"),
                new KeyValuePair<string, string>("", "value"),
                new KeyValuePair<string, string>("X-Empty", "")));
        }

        [Fact]
        public async Task UpdateClient_KeepsTheUrlWhenOnlyTheCapChanges_AndMovesAUsedProviderToANewUrl()
        {
            // Each server answers with its own name followed by the ApiKey header, so one string
            // shows both the target and the key.
            RequestDelegate Answer(string name) => context => context.Response.WriteAsync(name + context.Request.Headers["ApiKey"]);
            await using var first = await LoopbackServer.StartAsync(Answer("first"));
            await using var second = await LoopbackServer.StartAsync(Answer("second"));
            using var provider = new ApiClientDataProvider();
            provider.Initialize(null, apiKey: "key", serviceUrl: first.Url);

            Assert.Equal("firstkey", await provider.GetStringAsync("name", CancellationToken.None));
            // Changing only the cap keeps the base URL and key: the answer is still "firstkey".
            provider.UpdateClient(maxConcurrentRequests: 2);
            Assert.Equal("firstkey", await provider.GetStringAsync("name", CancellationToken.None));
            // After requests have already gone out, a new URL takes effect and the key carries
            // over, giving "secondkey".
            provider.UpdateClient(second.Url);
            Assert.Equal("secondkey", await provider.GetStringAsync("name", CancellationToken.None));
        }

        /// <summary>
        /// Counts the requests in flight at the server; "slow" waits long, anything else briefly.
        /// </summary>
        private sealed class ConcurrencyProbe
        {
            /// <summary>
            /// The in-flight count uses Interlocked; the read, compare and write of the peak run
            /// under the lock so two handlers cannot lose a higher value.
            /// </summary>
            private int m_InFlight;
            public int MostInFlight;

            public async Task Handle(HttpContext context)
            {
                var inFlight = Interlocked.Increment(ref m_InFlight);
                lock (this)
                    MostInFlight = Math.Max(MostInFlight, inFlight);
                try
                {
                    // RequestAborted ends the delay when the client gives up, and the finally
                    // block lowers the count even on cancellation.
                    await Task.Delay(context.Request.Path == "/slow" ? 3000 : 200, context.RequestAborted);
                }
                finally
                {
                    Interlocked.Decrement(ref m_InFlight);
                }
            }

            /// <summary>
            /// The peak is reset, then all requests go to "fast" at once; their 200 ms waits
            /// overlap, so the peak equals whatever concurrency the provider allows.
            /// </summary>
            public async Task<int> MostInFlightOf(ApiClientDataProvider provider, int requests)
            {
                MostInFlight = 0;
                await Task.WhenAll(Enumerable.Range(0, requests).Select(_ => provider.GetStringAsync("fast", CancellationToken.None)));
                return MostInFlight;
            }
        }

        [Fact]
        public async Task MaxConcurrentRequests_CapsTheRequestsInFlight()
        {
            var probe = new ConcurrencyProbe();
            await using var server = await LoopbackServer.StartAsync(probe.Handle);
            using var provider = Provider(server.Url, 2);

            // Six requests with a cap of 2 must peak at exactly 2.
            Assert.Equal(2, await probe.MostInFlightOf(provider, 6));
        }

        [Fact]
        public async Task TimeOut_TripsTheCircuitToOneRequestAtATime_AndA200OpensItAgain()
        {
            var probe = new ConcurrencyProbe();
            await using var server = await LoopbackServer.StartAsync(probe.Handle);
            using var provider = Provider(server.Url, 3);
            // A 1000 ms timeout is shorter than the 3000 ms "slow" wait, so the request times out
            // and HttpClient throws TaskCanceledException.
            provider.HttpClient.Timeout = TimeSpan.FromMilliseconds(1000);

            await Assert.ThrowsAsync<TaskCanceledException>(() => provider.GetDataAsync<string>("slow"));

            // Right after the timeout the three requests run one at a time (peak 1); once they
            // succeed with 200, the next batch reaches 2 or 3 of the cap of 3, with the range
            // allowing for timing.
            Assert.Equal(1, await probe.MostInFlightOf(provider, 3));
            Assert.InRange(await probe.MostInFlightOf(provider, 3), 2, 3);
        }

        [Fact]
        public async Task CallersCancellation_ReturnsDefaultOrFalse_WithoutTrippingTheCircuit()
        {
            var probe = new ConcurrencyProbe();
            await using var server = await LoopbackServer.StartAsync(probe.Handle);
            using var provider = Provider(server.Url, 3);

            // The caller's token fires at 300 ms, before the 3000 ms wait, and yields null instead
            // of an exception; an already-cancelled token makes PostDataAsync return false.
            Assert.Null(await provider.GetDataAsync<string>("slow", new CancellationTokenSource(300).Token));
            Assert.False(await provider.PostDataAsync("slow", "data", new CancellationToken(true)));

            // A peak of 2 or 3 shows that cancellation by the caller left the full cap in place.
            Assert.InRange(await probe.MostInFlightOf(provider, 3), 2, 3);
        }
    }
}
