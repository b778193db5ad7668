/*
 * Fluent setters for JSON formatters, HttpClient instances and request messages. Each one changes
 * the object it is given and returns that same object, so setup can be written as one chain, for
 * example HttpClientFactory.Create(...).WithBaseAddress(path). WithDefaultHeaders applies headers
 * to every request a client sends. AddHeaders and AddPlainTextContent affect only one message.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using Newtonsoft.Json;

    public static partial class HelperExtensions
    {
        /// <summary>
        /// Sets the SerializerSettings on the <paramref name="dataFormatter"/>
        /// </summary>
        /// <param name="dataFormatter">the data formatting instance to which SerializerSettings are assigned.</param>
        /// <param name="serializerSettings">the settings with which the instance is configured</param>
        public static JsonMediaTypeFormatter WithSettings(this JsonMediaTypeFormatter dataFormatter, JsonSerializerSettings serializerSettings)
        {
            dataFormatter.SerializerSettings = serializerSettings;
            return dataFormatter;
        }

        /// <summary>
        /// Sets the Base Address of the HttpClient
        /// </summary>
        /// <param name="client">the client to which base address is assigned.</param>
        /// <param name="uriString">base uri string</param>
        public static HttpClient WithBaseAddress(this HttpClient client, string uriString) => client.WithBaseAddress(new Uri(uriString));

        /// <summary>
        /// Sets the Base Address of the HttpClient
        /// </summary>
        /// <param name="client">the client to which base address is assigned.</param>
        /// <param name="baseAddress">base uri</param>
        public static HttpClient WithBaseAddress(this HttpClient client, Uri baseAddress)
        {
            // HttpClient allows BaseAddress to change only before its first request, and throws
            // InvalidOperationException after that.
            client.BaseAddress = baseAddress;
            return client;
        }

        /// <summary>
        /// Adds the headers to the <c>DefaultRequestHeaders</c> in <paramref name="client"/>
        /// </summary>
        /// <param name="client">the client where the headers are added to the <c>DefaultRequestHeaders</c></param>
        /// <param name="headers">the key-value pairs of headers to be added</param>
        public static HttpClient WithDefaultHeaders(this HttpClient client, params KeyValuePair<string, string>[] headers)
        {
            // A null or empty header list returns the client unchanged.
            if (headers != null && headers.Length > 0)
            {
                foreach (var kvp in headers)
                {
                    // Add validates each header and throws for a malformed name or value, or for a
                    // content header such as Content-Type.
                    client.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
                }
            }
            return client;
        }

        /// <summary>
        /// Adds the headers to the <c>Headers</c> in <paramref name="requestMessage"/>
        /// </summary>
        /// <param name="requestMessage">the request where the headers are added to <c>Headers</c></param>
        /// <param name="firstHeader">first header</param>
        /// <param name="otherHeaders">remaining headers (optional)</param>
        public static HttpRequestMessage AddHeaders(this HttpRequestMessage requestMessage, KeyValuePair<string, string> firstHeader, params KeyValuePair<string, string>[] otherHeaders)
        {
            // TryAddWithoutValidation skips format checks, and its false result is ignored, so a
            // header that cannot go on request headers, such as Content-Type, is silently dropped.
            requestMessage.Headers.TryAddWithoutValidation(firstHeader.Key, firstHeader.Value);

            // A caller can pass null explicitly for the params array, so it is checked.
            if (otherHeaders != null)
            {
                for (int i = 0; i < otherHeaders.Length; i++)
                {
                    var header = otherHeaders[i];
                    requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return requestMessage;
        }

        public static HttpRequestMessage AddPlainTextContent(this HttpRequestMessage request, string inputData)
        {
            // Replaces any existing content. StringContent defaults to UTF-8 text/plain.
            request.Content = new StringContent(inputData);
            return request;
        }
    }
}
