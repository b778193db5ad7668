/*
 * Obtains an API token by posting the user credentials as JSON to the configured PathAndQuery and
 * reading the token field from the reply. Settings and credentials are fixed at construction.
 * RequestToken uses the caller's HttpClient, so that client's base address and handler pipeline
 * apply to the request. A non-200 reply is logged and then turned into a WebException.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient.Authentication
{
    //UserCredential Authorization model
    public class UserCredentialsAPIAuthentication : IAuthProvider
    {
        #region [Fields]

        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IWebAPIClientSettings m_Settings;
        private readonly UserCredentialsModel m_UserCredentials;

        #endregion

        #region [CTOR]

        public UserCredentialsAPIAuthentication(IWebAPIClientSettings settings, UserCredentialsModel userCredentials)
        {
            m_Settings = settings;
            m_UserCredentials = userCredentials;
        }

        #endregion

        #region [Methods]

        public async Task<string> RequestToken(HttpClient client, CancellationToken cancellationToken)
        {
            //call this endpoint, given user name and pass get the new API Key
            using var authResponse = await client.PostAsync(m_Settings.PathAndQuery,
                new StringContent(JsonConvert.SerializeObject(m_UserCredentials), Encoding.UTF8,
                    "application/json"), cancellationToken).ConfigureAwait(false);

            // Only 200 counts as success, so a 201 or 204 reply also lands here and throws.
            if (authResponse.StatusCode != HttpStatusCode.OK)
            {
                string errMsg = "Cold not get new Token";

                m_Log.ErrorFormat("{0}. {1}", (int)authResponse.StatusCode, errMsg);
                try
                {
                    errMsg = await authResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch
                {
                    //do noting
                }
                // A 401 gets a fixed credentials message, and any other status carries the
                // response body, or the default text if reading the body failed; e.g. a 500 with
                // body "boom" gives "500. boom".
                throw new WebException(string.Format("{0}. {1}", (int)authResponse.StatusCode, authResponse.StatusCode == HttpStatusCode.Unauthorized ? "Unauthorized. Please enter valid credentials" : errMsg));
            }

            JObject response = JObject.Parse(await authResponse.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Formatting through string.Format yields an empty string rather than null when the
            // token field is missing.
            return string.Format("{0}", response["token"]);
        }
        #endregion
    }
}
