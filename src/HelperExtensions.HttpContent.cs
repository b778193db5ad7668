/*
 * Read an error response body as ExceptionData. ReadExceptionAsync turns its Status into a typed
 * exception. Both methods return null on cancellation instead of throwing.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Threading;
    using System.Threading.Tasks;

    public static partial class HelperExtensions
    {
        public static async Task<ExceptionData> ReadExceptionDataAsync(
            this HttpContent content,
            CancellationToken cancellationToken = default(CancellationToken),
            params MediaTypeFormatter[] formatters)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Unlike the response helpers, this checks only that the formatter array is
                // non-empty, not whether its first element is null.
                return formatters != null && formatters.Length > 0 ? 
                    await content.ReadAsAsync<ExceptionData>(formatters, cancellationToken).ConfigureAwait(false) :
                    await content.ReadAsAsync<ExceptionData>(cancellationToken).ConfigureAwait(false);

            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public static async Task<Exception> ReadExceptionAsync(
            this HttpContent content,
            CancellationToken cancellationToken = default(CancellationToken),
            params MediaTypeFormatter[] formatters)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Content that is already ObjectContent<ExceptionData>, built in-process, supplies
                // its value directly. Anything else is deserialized from the body.
                var exceptionData = (content as ObjectContent<ExceptionData>)?.Value as ExceptionData ??
                             (formatters != null && formatters.Length > 0 ?
                                 await content.ReadAsAsync<ExceptionData>(formatters, cancellationToken).ConfigureAwait(false) :
                                 await content.ReadAsAsync<ExceptionData>(cancellationToken).ConfigureAwait(false));

                // Maps Status to a typed exception. For example, 404 gives NotFoundException with
                // the body's message. A 500, or a body that deserializes to null, falls to the
                // default arm, which includes the raw body text in the message.
                return exceptionData?.Status switch 
                { 
                    (int) HttpStatusCode.BadRequest => new BadRequestException(exceptionData.Message),
                    (int) HttpStatusCode.Unauthorized => new UnauthorizedException(exceptionData.Message),
                    (int)HttpStatusCode.NotFound => new NotFoundException(exceptionData.Message),
                    _ => new Exception("Unexpected exception: " + await content.ReadAsStringAsync().ConfigureAwait(false)),
                };
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }
}
