/*
 * Token authorization, the credential provider and the process-wide WebAPISettings they read,
 * in one class so that no other test changes the settings meanwhile.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using RaldaNo.WebApiDataProviderClient.Authentication;
    using RaldaNo.WebApiDataProviderClient.Pipelines;
    using Xunit;

    /// <summary>
    /// Each test calls WebAPISettings.Init, and xUnit runs the tests of a single class one after
    /// another, so the settings a test sets stay in force until its requests have finished.
    /// </summary>
    public class AuthorizationTests
    {
        /// <summary>
        /// POST /api/token issues t1, t2, ... for user "ann", password "pw" and APIKey "key", fails
        /// with 500 for password "down" and with 401 otherwise. /expired refuses token t1 and
        /// /forbidden every token; any other path answers the Authorization header it got.
        /// </summary>
        private static Task<LoopbackServer> StartTokenServer()
        {
            // Counts the tokens of this server only, so each test's first token is t1; Interlocked
            // keeps the count right if Kestrel handles two token requests at once.
            var issued = 0;
            return LoopbackServer.StartAsync(async context =>
            {
                if (context.Request.Path == "/api/token")
                {
                    var credentials = await context.Request.ReadFromJsonAsync<UserCredentialsModel>();
                    // Password "down" is checked first, so ann/down gets 500, while ann/pw gets
                    // 200 only when the APIKey header carries "key"; every other case, such as
                    // ann/wrong, gets 401.
                    context.Response.StatusCode = credentials.Password == "down" ? 500 : credentials.Username == "ann" && credentials.Password == "pw" && context.Request.Headers["APIKey"] == "key" ? 200 : 401;
                    // A 401 carries the same text as the 500; the tests expect it in the 500
                    // message but not in the 401 one.
                    await context.Response.WriteAsync(context.Response.StatusCode == 200 ? $"{{\"token\":\"t{Interlocked.Increment(ref issued)}\"}}" : "token store is down");
                    return;
                }
                var authorization = context.Request.Headers.Authorization.ToString();
                // && binds tighter than ||, so /forbidden refuses every token and /expired refuses
                // only "Bearer t1"; an absent header echoes back as an empty string.
                context.Response.StatusCode = context.Request.Path == "/forbidden" || context.Request.Path == "/expired" && authorization == "Bearer t1" ? 401 : 200;
                await context.Response.WriteAsync(authorization);
            });
        }

        /// <summary>
        /// Init runs before the handler is built because the handler is given
        /// WebAPISettings.Instance; url ends with "/", so url + "api/token" is this server's token
        /// address.
        /// </summary>
        private static HttpClient AuthorizedClient(string url, string password)
        {
            WebAPISettings.Init(url + "api/token", "key");
            return HttpClientFactory.Create(new AuthorizationHandler(WebAPISettings.Instance, new UserCredentialsModel { Username = "ann", Password = password })).WithBaseAddress(url);
        }

        /// <summary>
        /// A plain client with no handler, for calling RequestToken directly; it sends the APIKey
        /// header the token endpoint checks, while Init points the settings at this server.
        /// </summary>
        private static HttpClient TokenClient(string url)
        {
            WebAPISettings.Init(url + "api/token", "key");
            return new HttpClient { BaseAddress = new System.Uri(url), DefaultRequestHeaders = { { "APIKey", "key" } } };
        }

        [Fact]
        public async Task AuthorizationHandler_FetchesATokenAndSendsItAsBearer()
        {
            await using var server = await StartTokenServer();

            Assert.Equal("Bearer t1", await AuthorizedClient(server.Url, "pw").GetStringAsync("api/users"));
        }

        [Fact]
        public async Task AuthorizationHandler_FetchesANewTokenAfterA401_ButAnswersASecond401_AndRefusesBadCredentials()
        {
            await using var server = await StartTokenServer();

            // t1 is refused on /expired, so "Bearer t2" shows that a second token was fetched and
            // the request was sent again with it.
            Assert.Equal("Bearer t2", await AuthorizedClient(server.Url, "pw").GetStringAsync("expired"));
            // Every token fails on /forbidden; the timeout turns endless retrying into a failed
            // test instead of a hang, and the expected outcome is a 401 response, not an
            // exception.
            Assert.Equal(HttpStatusCode.Unauthorized, (await AuthorizedClient(server.Url, "pw").GetAsync("forbidden").WaitAsync(System.TimeSpan.FromSeconds(10))).StatusCode);
            // The token request itself gets 401 here, and that refusal is expected to surface as a
            // WebException from GetStringAsync.
            var error = await Assert.ThrowsAsync<WebException>(() => AuthorizedClient(server.Url, "wrong").GetStringAsync("api/users"));
            Assert.Equal("401. Unauthorized. Please enter valid credentials", error.Message);
        }

        [Fact]
        public async Task UserCredentialsAPIAuthentication_RequestsAToken()
        {
            await using var server = await StartTokenServer();
            var client = TokenClient(server.Url);

            var token = await new UserCredentialsAPIAuthentication(WebAPISettings.Instance, new UserCredentialsModel { Username = "ann", Password = "pw" }).RequestToken(client, CancellationToken.None);

            Assert.Equal("t1", token);
        }

        [Fact]
        public async Task UserCredentialsAPIAuthentication_PutsANon401ErrorBodyInItsMessage()
        {
            await using var server = await StartTokenServer();
            var client = TokenClient(server.Url);
            var authentication = new UserCredentialsAPIAuthentication(WebAPISettings.Instance, new UserCredentialsModel { Username = "ann", Password = "down" });

            var error = await Assert.ThrowsAsync<WebException>(() => authentication.RequestToken(client, CancellationToken.None));

            // For a status other than 401 the message is the status code, a dot, a space and the
            // body of the token answer.
            Assert.Equal("500. token store is down", error.Message);
        }

        [Fact]
        public void WebAPISettingsInit_SplitsTheUrl_AndKeepsTheEarlierValuesForAMalformedOne()
        {
            // Init answers null for a URL it accepts and something non-null for one it cannot
            // parse; the second call must leave the URL parts and the key "key" from the first,
            // not "other".
            Assert.Null(WebAPISettings.Init("http://localhost:8080/api/token?v=2", "key"));
            Assert.NotNull(WebAPISettings.Init("not a url", "other"));

            Assert.Equal("http://localhost:8080", WebAPISettings.Instance.BasePath);
            Assert.Equal("/api/token?v=2", WebAPISettings.Instance.PathAndQuery);
            Assert.Equal("key", WebAPISettings.Instance.APIKey);
        }
    }
}
