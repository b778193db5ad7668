using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    /// <summary>
    /// A delegate handler that gets responses from the response pipeline
    /// This will deal with an error that came from the response pipeline.
    /// We execute exception throwing here if RaiseError property is true
    /// otherwise we create an Exception ResponseMessage
    /// </summary>
    public class ErrorProcessingHandler : DelegatingHandler
    {
        #region [Fields]

        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MediaTypeFormatter m_DataFormatter;
 
        #endregion

        #region [Properties]


        /// <summary>
        /// HttpStatusCodes that are considered valid - if the response code is one of these
        /// no exceptions will be generated. Additional codes can be passed to the constructor
        /// </summary>
        private HttpStatusCode[] ValidStatuses { get; }

        private List<MediaTypeFormatter> DataFormatters { get; } = new List<MediaTypeFormatter>();

        #endregion

        #region [Ctor]


        /// <summary>
        /// Constructor that specifies how to process errors
        /// </summary>
        /// <param name="errorMessage">Message to be displayed to the user</param>
        /// <param name="raiseError">When true actually raises a .NET exception,
        /// otherwise an error response object is returned instead.</param>
        /// <param name="dataFormatter">
        /// Data formatter used to create a messaging model for the reponse object that is generated as a
        /// result of an error. In Web Api mode use the same formatter type that you are using in the service.
        /// </param>
        public ErrorProcessingHandler(string errorMessage, bool raiseError = true, MediaTypeFormatter dataFormatter = null, params HttpStatusCode[] validStatuses)
        {
            m_DataFormatter = dataFormatter ?? new JsonMediaTypeFormatter();

            DataFormatters.Add(m_DataFormatter);

            RaiseError = raiseError;
            ErrorMessage = errorMessage;
            ValidStatuses = (validStatuses == null || validStatuses.Length == 0)
                            ? new[] { HttpStatusCode.OK, HttpStatusCode.NoContent }
                            : validStatuses;
        }

        private string ErrorMessage { get; }

        private bool RaiseError { get; }
        #endregion


        /// <summary>
        ///	Processes the actual Http response on completion. We override this method
        ///	to capture any errors and handle them appropriately
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;

            Exception throwException = null;
            OutputDataExceptionTypeEnum exceptionType = 0;
            string message = null;
            int status = 0;

            try
            {
                // Any exception from here down, including one rethrown after a failed body read,
                // is caught below and either rethrown or turned into an error response.
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                // The response counts as an error unless its status is in ValidStatuses; by
                // default only 200 and 204 count as valid.
                bool isErrorResponse = true;
                foreach (var validStatus in ValidStatuses)
                {
                    if (validStatus == response.StatusCode)
                    {
                        isErrorResponse = false;
                        break;
                    }
                }

                //if all is OK
                //or we have some specific exceptions
                if (!isErrorResponse || response.Content is ObjectContent<ExceptionData>)
                    return response;

                // The reason phrase comes first and the constructor's message is used only when it
                // is null; both can be replaced by the server's ExceptionData below.
                message = response.ReasonPhrase ?? ErrorMessage;
                status = (int)response.StatusCode;

                //Log the error fact catched on client side
                try
                {
                    // The body is read with the same formatter type the service is expected to
                    // use. A read failure is logged and then rethrown, so it becomes
                    // throwException.
                    var result = await response.Content.ReadAsAsync<ExceptionData>(DataFormatters, cancellationToken).ConfigureAwait(false);

                    if (result != null && !result.IsEmpty)
                    {
                        message = result.Message;
                        status = result.Status;
                        exceptionType = (OutputDataExceptionTypeEnum)result.ExceptionType;

                        // Custom exception types are not logged here.
                        if (result.ExceptionType != (int)OutputDataExceptionTypeEnum.Custom)
                        {
                            if (result.StackTrace == null)
                                m_Log.ErrorFormat("{0}. {1}", response.StatusCode, message);
                            else
                                m_Log.ErrorFormat("{0}. {1}:{2}{3}", response.StatusCode, message, System.Environment.NewLine, result.StackTrace);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    m_Log.Error("Error in ErrorProcessingHandler.", ex);
                    throw;
                }
                
            }
            catch(System.Exception ex)
            {
                throwException = ex;
            }

            // With RaiseError set, a caught exception is rethrown as is. Otherwise a WebException
            // is raised that carries the parsed ExceptionType in its Data.
            if (RaiseError)
            {
                if (throwException == null)
                {
                    throwException = new WebException(message);
                    throwException.Data["ExceptionType"] = exceptionType;
                }
                response?.Dispose();
                throw throwException;
            }

            // A null response means base.SendAsync itself threw. Network errors map to 503 and any
            // other failure maps to 500.
            if (response == null)
            {
                status = RetryHandler.IsNetworkError(throwException) ? (int)HttpStatusCode.ServiceUnavailable : (int)HttpStatusCode.InternalServerError;
                message = throwException?.Message ?? "No Response from server";
            }

            // The status code of a real response is kept even when the ExceptionData body carries
            // a different status taken from the server.
            var errorResult = new HttpResponseMessage(response?.StatusCode ?? (HttpStatusCode)status);

            errorResult.Content = new ObjectContent<ExceptionData>(new ExceptionData()
            {
                Status  = status,
                Message = throwException == null ? message : throwException.Message
            }, m_DataFormatter);
            // The reason phrase holds the chosen message, so callers can read it without parsing
            // the body.
            errorResult.ReasonPhrase = message; // provides HTTP text string

            // The original response is disposed once its data has been copied into errorResult.
            response?.Dispose();
            
            return errorResult;
        }
    }
}
