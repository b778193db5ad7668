/*
 * Passes each request down the handler chain and logs the outcome without altering it. Any status
 * other than 200 or 204 is logged as a warning unless cancellation was requested. Cancellation is
 * logged as info, and other failures are logged as errors; both are rethrown. The warning text
 * uses an ExceptionData message when the response already carries one, and otherwise uses the body
 * read as a string.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    /// <summary>
    /// Simple Hook that logs result status or an exception
    /// </summary>
    public class LoggingHandler : DelegatingHandler
    {
        #region [Fields]

        private readonly ILogWrapper m_Log;

        #endregion

        public LoggingHandler(ILogWrapper logger = null)
        {
            // With no logger passed, one is taken for this class; GetCurrentMethod here is the
            // constructor, whose declaring type is LoggingHandler.
            m_Log = logger ?? LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);
        }


        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!cancellationToken.IsCancellationRequested &&
                    !(response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent))
                {
                    // Content built as ObjectContent<ExceptionData>, as ErrorProcessingHandler
                    // produces it, exposes its object directly, so the body need not be read.
                    var content = response.Content as ObjectContent<ExceptionData>;
                    var exceptionData = content?.Value as ExceptionData;
                    if (exceptionData != null)
                        m_Log.WarnFormat("Request: {0}. Got Response: {1} - {2}: {3}", request.RequestUri, response.StatusCode, response.ReasonPhrase, exceptionData.Message);
                    else if (response.StatusCode != HttpStatusCode.NoContent && response.Content != null)
                    {
                        // Reading the body can fail; the catch falls back to status-only logging,
                        // so a read failure does not replace the response with an exception.
                        try
                        {
                            m_Log.WarnFormat("Request: {0}. Got Response: {1} - {2}: {3}", request.RequestUri, response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        }
                        catch
                        {
                            m_Log.WarnFormat("Request: {0}. Got Response: {1} - {2}", request.RequestUri, response.StatusCode, response.ReasonPhrase);
                        }
                    }
                    else
                        m_Log.WarnFormat("Request: {0}. Got Response: {1} - {2}", request.RequestUri, response.StatusCode, response.ReasonPhrase);
                }

                return response;
            }
            catch (Exception ex)
            {
                // Cancellation is logged at info level rather than error; either way the original
                // exception is rethrown unchanged.
                if (ex is TaskCanceledException || ex is OperationCanceledException)
                    m_Log.InfoFormat("Request: {0}. A task was cancelled", request.RequestUri);
                else
                    m_Log.ErrorFormat("Request: {0}. Failed to get response: {1}", request.RequestUri, GlobalTools.GetExceptionMessage(ex));
                throw;
            }
        }

    }
}
