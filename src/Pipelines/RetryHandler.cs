using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    public class RetryHandler : DelegatingHandler
    {
        /// <summary>
        /// Retry count before failure (default 5)
        /// </summary>
        public int RetryCount { get; set; } = 5;

        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Predicate<HttpStatusCode>[] m_RetryPredicates;

        /// <summary>
        /// Creates an error retry handler to intercept error conditions
        /// </summary>
        /// <param name="retryPredicates">
        /// optional lambda expressions that determine if a retry count is to be triggered.
        /// predicates are fired once a status code was received from the service.
        /// </param>
        public RetryHandler(params Predicate<HttpStatusCode>[] retryPredicates)
        {
            m_RetryPredicates = retryPredicates;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            // Network errors and matching predicates are counted against RetryCount.
            int retries = 0;

            while (true)
            {
                try
                {
                    var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    var status = response.StatusCode;
                    if (status == HttpStatusCode.OK || status == HttpStatusCode.NoContent)
                        return response;

                    // Retries on 503 have no limit and go on until the request succeeds or
                    // cancellation is requested.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {   // wait a few seconds if we get a 503 - server is overloaded
                        m_Log.Warn("503 Service Unavailable. Retry in 5 seconds");
                        response.Dispose();
                        await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Retries on 429 also have no limit and wait 1 second each time.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)  //Too many requests
                    {
                        // wait a the server needs some relief
                        m_Log.Warn("429 Too many requests. Retry in 1 seconds");
                        response.Dispose();
                        await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // A predicate that matches retries immediately, with no delay, until RetryCount
                    // attempts have been made. Any other status is returned as it is.
                    if (m_RetryPredicates != null)
                    {
                        var retry = false;
                        foreach (var predicate in m_RetryPredicates)
                        {
                            if (predicate(response.StatusCode))
                            {
                                retry = true;
                                break;
                            }
                        }

                        if (retry && ++retries < RetryCount)
                        {
                            response.Dispose();
                            continue;
                        }
                    }
                    return response;
                }
                catch (Exception ex)
                {
                    // Exceptions other than network errors, such as cancellation, are rethrown at
                    // once.
                    if (!IsNetworkError(ex))
                        throw;

                    retries++;
                    // With the default of 5, four retries follow the first attempt, and the fifth
                    // network error is thrown.
                    if (retries >= RetryCount)
                        throw;

                    m_Log.Warn("Network error. Retry in 2 seconds");
                    await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    continue;
                }
            }
        }


        /// <summary>
        /// Recursively checks the exception to see if it's a system network error
        /// This check also inspects AggregateExceptions.
        /// </summary>
        /// <param name="ex">Exception to check</param>
        /// <returns></returns>
        public static bool IsNetworkError(Exception ex)
        {
            // A SocketException nested at any depth of InnerException counts as a network error.
            // Only the first inner exception of an AggregateException is followed.
            return (ex is SocketException) || (ex.InnerException != null && IsNetworkError(ex.InnerException));
        }
    }
}
