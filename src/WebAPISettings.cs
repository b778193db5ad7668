/*
 * Lazily created, process-wide settings that hold an API key and a URL split into two parts.
 * AuthorizationHandler uses BasePath as its token client's base address and PathAndQuery as the
 * path it posts credentials to.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;

    public class WebAPISettings: IWebAPIClientSettings
    {
        private static WebAPISettings m_Settings;
        public string BasePath { get; private set; }
        public string PathAndQuery { get; private set; }
        public string APIKey { get; set; }

        public static WebAPISettings Instance => m_Settings ?? (m_Settings = new WebAPISettings());

        private WebAPISettings() { }

        /// <summary>
        /// Returns null on success. On a parse failure it returns the exception message instead of
        /// throwing, and the earlier values stay unchanged.
        /// </summary>
        public static string Init(string uriString, string apiKey = null)
        {
            try
            {
                var uri = new Uri(uriString);
                // BasePath keeps the scheme, host and port, and PathAndQuery keeps everything
                // after them.
                Instance.BasePath = uri.GetLeftPart(UriPartial.Authority);
                Instance.PathAndQuery = uri.PathAndQuery;
                Instance.APIKey = apiKey;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
