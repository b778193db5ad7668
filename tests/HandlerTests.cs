/*
 * The message handlers in src/Pipelines, each through HttpClientFactory.Create as a caller uses it.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using log4net;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Core;
    using Microsoft.AspNetCore.Http;
    using RaldaNo.Data;
    using RaldaNo.WebApiDataProviderClient.Pipelines;
    using Xunit;

    /// <summary>
    /// CountingHandler is listed after the handler under test, so it sits nearer the network and
    /// counts each attempt that handler sends.
    /// </summary>
    public class HandlerTests
    {
        /// <summary>
        /// Answers /accepted with 202, anything else with a 404, both with an ExceptionData body.
        /// </summary>
        private static Task Statuses(HttpContext context)
        {
            // The body says Status 404 even under 202, so the tests can tell whether the status
            // line or the body decides.
            context.Response.StatusCode = context.Request.Path == "/accepted" ? 202 : 404;
            return context.Response.WriteAsJsonAsync(new { Status = 404, Message = "User ann not found", ExceptionType = (int)OutputDataExceptionTypeEnum.Custom });
        }

        [Fact]
        public async Task ErrorProcessingHandler_RaisesWebExceptionWithTheServersMessageAndType()
        {
            await using var server = await LoopbackServer.StartAsync(Statuses);
            var client = HttpClientFactory.Create(new ErrorProcessingHandler("failed"));

            var error = await Assert.ThrowsAsync<WebException>(() => client.GetAsync(server.Url + "api/users/ann"));

            Assert.Equal("User ann not found", error.Message);
            // Data is expected to hold the enum value Custom itself; a boxed int 2 from the body
            // would not compare equal to it.
            Assert.Equal(OutputDataExceptionTypeEnum.Custom, error.Data["ExceptionType"]);
        }

        [Fact]
        public async Task ErrorProcessingHandler_WithoutRaising_AnswersExceptionData_LetsValidStatusesThrough_And503WithNoServer()
        {
            await using var server = await LoopbackServer.StartAsync(Statuses);
            // With false the handler is expected to answer instead of throwing, and OK and
            // Accepted are the statuses it lets through untouched.
            var client = HttpClientFactory.Create(new ErrorProcessingHandler("failed", false, null, HttpStatusCode.OK, HttpStatusCode.Accepted));

            var notFound = await client.GetAsync(server.Url + "api/users/ann");
            var accepted = await client.GetAsync(server.Url + "accepted");
            // Nothing listens at ClosedUrl, so the connection is refused; the handler is expected
            // to answer with a 503 response rather than let the network error out.
            var noServer = await client.GetAsync(LoopbackServer.ClosedUrl());

            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Equal("User ann not found", (await notFound.Content.ReadExceptionDataAsync()).Message);
            // 202 is on the list, so it passes through even though its body reports Status 404.
            Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, noServer.StatusCode);
        }

        /// <summary>
        /// Answers the first request with the given status and later ones with 200, each with a body.
        /// </summary>
        private static Task<LoopbackServer> StartFailingOnce(int status)
        {
            var requests = 0;
            return LoopbackServer.StartAsync(context =>
            {
                // With 429, request 1 gets 429 and request 2 and every later one 200, so a single
                // retry is enough to succeed.
                context.Response.StatusCode = Interlocked.Increment(ref requests) == 1 ? status : 200;
                return context.Response.WriteAsync("answer");
            });
        }

        [Fact]
        public async Task RetryHandler_RetriesAfterA429()
        {
            await using var server = await StartFailingOnce(429);
            var counter = new CountingHandler();

            var response = await HttpClientFactory.Create(new RetryHandler(), counter).GetAsync(server.Url);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Two calls: the refused attempt and the retry.
            Assert.Equal(2, counter.Calls);
        }

        [Fact]
        public async Task RetryHandler_RetriesAtOnceOnAMatchingPredicate_AndStopsPredicatesAndNetworkErrorsAfterRetryCount()
        {
            await using var server = await StartFailingOnce(500);
            await using var statuses = await LoopbackServer.StartAsync(Statuses);
            var counter = new CountingHandler();
            var predicateCounter = new CountingHandler();

            // With one connection the retry goes out only once the refused response is released.
            var response = await HttpClientFactory.Create(new HttpClientHandler { MaxConnectionsPerServer = 1 }, new RetryHandler(status => status == HttpStatusCode.InternalServerError)).GetAsync(server.Url).WaitAsync(System.TimeSpan.FromSeconds(10));
            // Statuses answers "/" with 404 every time, so the predicate always matches; three
            // calls with RetryCount 3 show that the count includes the first attempt, and the last
            // 404 comes back as a response.
            var notFound = await HttpClientFactory.Create(new RetryHandler(status => status == HttpStatusCode.NotFound) { RetryCount = 3 }, predicateCounter).GetAsync(statuses.Url).WaitAsync(System.TimeSpan.FromSeconds(10));
            // CountingHandler counts before passing the request on, so attempts that fail to
            // connect count too; after RetryCount attempts the network error reaches the caller.
            await Assert.ThrowsAsync<HttpRequestException>(() => HttpClientFactory.Create(new RetryHandler { RetryCount = 2 }, counter).GetAsync(LoopbackServer.ClosedUrl()));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Equal(3, predicateCounter.Calls);
            Assert.Equal(2, counter.Calls);
        }

        [Theory]
        [InlineData("gzip")]
        [InlineData("deflate")]
        [InlineData("x-unknown")]
        public async Task ResponseDecompressionHandler_AsksForGzipAndDeflate_AndDecompressesThem(string encoding)
        {
            await using var server = await LoopbackServer.StartAsync(async context =>
            {
                // The body is the Accept-Encoding header the client sent, so one expected string
                // checks both that header and the decompression.
                var body = Encoding.UTF8.GetBytes(context.Request.Headers.AcceptEncoding.ToString());
                context.Response.Headers.ContentEncoding = encoding;
                var output = new MemoryStream();
                // Disposing the compressing stream writes its last block into output before
                // ToArray, which a MemoryStream allows even once closed; for x-unknown the text
                // goes out raw, so an unknown encoding is expected to be left alone.
                using (var compressed = encoding == "gzip" ? new GZipStream(output, CompressionMode.Compress) : encoding == "deflate" ? new DeflateStream(output, CompressionMode.Compress) : (Stream)output)
                    compressed.Write(body);
                await context.Response.Body.WriteAsync(output.ToArray());
            });

            var response = await HttpClientFactory.Create(new ResponseDecompressionHandler()).GetAsync(server.Url);

            Assert.Equal("gzip, deflate", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RequestCompressionHandler_SendsTheBodyCompressedWithContentEncoding()
        {
            await using var server = await LoopbackServer.StartAsync(async context =>
            {
                // The server decompresses with gzip whatever the header says, so a body that is
                // not gzip makes the request fail.
                using var body = new StreamReader(new GZipStream(context.Request.Body, CompressionMode.Decompress));
                await context.Response.WriteAsync($"{context.Request.Headers.ContentEncoding}|{context.Request.ContentType}|{await body.ReadToEndAsync()}");
            });

            // StringContent sets text/plain; charset=utf-8, so the middle part of the expected
            // answer shows that the compressed content kept the original headers.
            var response = await HttpClientFactory.Create(new RequestCompressionHandler(new GZipCompressor())).PostAsync(server.Url, new StringContent("payload"));

            Assert.Equal("gzip|text/plain; charset=utf-8|payload", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task LoggingHandler_WarnsWithTheBodyOfA404()
        {
            var appender = new MemoryAppender();
            // Contains needs only one matching event, so messages that other tests log into the
            // same repository do no harm.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(LoggingHandler).Assembly), appender);
            await using var server = await LoopbackServer.StartAsync(context =>
            {
                context.Response.StatusCode = 404;
                return context.Response.WriteAsync("no page at /missing");
            });

            await HttpClientFactory.Create(new LoggingHandler()).GetAsync(server.Url + "missing");

            // The warning must name the status as "NotFound" and carry the response body.
            Assert.Contains(appender.GetEvents(), logged => logged.Level == Level.Warn && logged.RenderedMessage.Contains("NotFound") && logged.RenderedMessage.Contains("no page at /missing"));
        }

        [Fact]
        public async Task EchoClientHandler_AnswersWithTheRequestBody()
        {
            // No server is started for this test; the expected answer is 200 with the posted body
            // itself.
            var response = await HttpClientFactory.Create(new EchoClientHandler()).PostAsync("http://localhost/echo", new StringContent("ping"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("ping", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void ServerCertificateHandler_AcceptsOnlyACertificateWithoutPolicyErrors()
        {
            // The callback is called directly with nulls for the request, certificate and chain,
            // so the expected results rest on the SslPolicyErrors argument alone.
            var validate = new ServerCertificateHandler().ServerCertificateCustomValidationCallback;

            Assert.True(validate(null, null, null, SslPolicyErrors.None));
            Assert.False(validate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public async Task ExampleOfCustomHandler_PassesTheResponseThrough()
        {
            await using var server = await LoopbackServer.StartAsync(context =>
            {
                context.Response.StatusCode = 201;
                return context.Response.WriteAsync("created");
            });

            // The custom handler is expected to change neither the 201 status nor the body.
            var response = await HttpClientFactory.Create(new ExampleOfCustomHandler()).GetAsync(server.Url);

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("created", await response.Content.ReadAsStringAsync());
        }
    }
}
