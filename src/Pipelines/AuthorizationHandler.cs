/*
 * Message handler that puts a bearer token on each outgoing request. It fetches the token lazily
 * by posting the credentials as JSON through its own HttpClient, which sends a JSON Accept header
 * and an APIKey header. It caches the token until a response comes back 401 Unauthorized, then
 * marks the token expired and loops to fetch a new one and send the same request again, once. Any
 * non-401 response, or a second 401, ends the loop and is returned. The token and expiry flag
 * belong to each handler instance.
 */
namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RaldaNo.Logger;

    public class AuthorizationHandler : DelegatingHandler
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IWebAPIClientSettings m_Settings;
        private readonly UserCredentialsModel m_UserCredentials;
        private readonly HttpClient m_Client;

        /// <summary>
        /// Stays empty until the first successful fetch. m_IsExpired starts true, so the first
        /// SendAsync always fetches a token.
        /// </summary>
        private string m_Token = string.Empty;
        private bool m_IsExpired = true;

        public AuthorizationHandler(IWebAPIClientSettings settings, UserCredentialsModel userCredentials)
        {
            this.m_Settings = settings;
            this.m_UserCredentials = userCredentials;
            // The token client is a separate pipeline, so token requests do not pass back through
            // this handler.
            this.m_Client = HttpClientFactory.Create(new RetryHandler()).WithBaseAddress(this.m_Settings.BasePath);
            this.m_Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            this.m_Client.DefaultRequestHeaders.Add("APIKey", this.m_Settings.APIKey);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            var resent = false;
            while (true)
            {
                if (this.m_IsExpired)
                {
                    m_Log.Error("Token is expired or no more valid. Re-requesting new token ...");

                    using var authResponse = await this.m_Client.PostAsync(
                            this.m_Settings.PathAndQuery,
                            new StringContent(JsonConvert.SerializeObject(this.m_UserCredentials), Encoding.UTF8, "application/json"),
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Only 200 counts as success here, so even another 2xx status throws.
                    if (authResponse.StatusCode != HttpStatusCode.OK)
                    {
                        var error = "Cold not get new Token";
                        m_Log.ErrorFormat("{0}. {1}", (int)authResponse.StatusCode, error);

                        try
                        {
                            // If the body cannot be read, the default message is kept.
                            error = await authResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                        catch { }

                        throw new WebException($"{(int)authResponse.StatusCode}. {(authResponse.StatusCode == HttpStatusCode.Unauthorized ? "Unauthorized. Please enter valid credentials" : error)}");
                    }

                    var json = JObject.Parse(await authResponse.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // A body without a token property gives an empty token, because a null
                    // interpolates as an empty string. A body that is not JSON makes JObject.Parse
                    // throw out of SendAsync.
                    this.m_Token = $"{json["token"]}";
                    this.m_IsExpired = false;
                }

                // Overwrites any Authorization header the caller set.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.m_Token);
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.Unauthorized || resent)
                {
                    break;
                }

                m_Log.Error("401 Unauthorized.");
                this.m_IsExpired = true;
                resent = true;
                response.Dispose();
            }

            return response;
        }
    }
}
