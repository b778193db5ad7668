/*
 * Await a pending response and produce its body. A success status gives deserialized or converted
 * content. Any other status reads the error body through ReadExceptionAsync and throws the typed
 * exception it returns. All three methods share one shape: cancellation returns null or default(T)
 * instead of throwing, and every other failure is wrapped in an Exception that names the target
 * type and the response's reason phrase. They differ only in how the body is produced: by a
 * runtime Type, by a type argument, or by a caller-supplied converter that receives the raw
 * HttpContent.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Threading;
    using System.Threading.Tasks;

    public static partial class HelperExtensions
    {
        /// <summary>
        /// Read data from the both successful or error response and help retrieve the unpacked data
        /// </summary>
        /// <param name="response">the response data received</param>
        /// <param name="type">type of the data (successful or error) that is to be converted to</param>
        /// <param name="formatters">media type formatters used to unpack the data from the response</param>
        public static async Task<object> ReadAsAsync(
            this Task<HttpResponseMessage> response,
            Type type,
            CancellationToken cancellationToken = default(CancellationToken),
            params MediaTypeFormatter[] formatters)
        {
            // Stays null when awaiting the response task itself fails, and then the wrapped
            // message says "Unexpected Error".
            string responseReasonPhrase = null;
            Exception error;
            try
            {
                // An already-cancelled token returns null before the response is awaited.
                cancellationToken.ThrowIfCancellationRequested();

                var responseMessage = await response.ConfigureAwait(false);
                responseReasonPhrase = responseMessage.ReasonPhrase;

                if (responseMessage.IsSuccessStatusCode)
                {
                    // Caller formatters are used only when the array is non-empty and its first
                    // element is not null. A call that passes no formatters gets an empty params
                    // array and uses the default formatters.
                    return formatters != null && formatters.Length > 0 && formatters[0] != null ?
                        await responseMessage.Content.ReadAsAsync(type, formatters, cancellationToken).ConfigureAwait(false) :
                        await responseMessage.Content.ReadAsAsync(type, cancellationToken).ConfigureAwait(false);
                }

                // ReadExceptionAsync returns null when cancelled, which leaves error null, so the
                // method returns null instead of throwing.
                error = await responseMessage.Content.ReadExceptionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Catches failures such as an unreadable success body or an error body that is not
                // valid ExceptionData.
                error = new Exception($"Could not read data of type <{type}> due to error: {responseReasonPhrase ?? "Unexpected Error"}", ex);
            }

            if (error != null)
            {
                // Thrown outside the try, so a typed exception from ReadExceptionAsync reaches the
                // caller as it is instead of being caught and wrapped above.
                throw error;
            }

            return null;
        }

        /// <summary>
        /// Read data from the both successful or error response by converting it into specified Type
        /// </summary>
        /// <typeparam name="T">the Type of the successful data. received from the response to be converted to</typeparam>
        /// <param name="response">the response data received</param>
        /// <param name="formatters">media type formatters used to unpack the data from the response</param>
        public static async Task<T> ReadAsAsync<T>(
            this Task<HttpResponseMessage> response,
            CancellationToken cancellationToken = default(CancellationToken),
            params MediaTypeFormatter[] formatters)
        {
            // Same flow as the Type overload, with default(T) in place of null on cancellation or
            // an unreadable error body.
            string responseReasonPhrase = null;
            Exception error;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var responseMessage = await response.ConfigureAwait(false);
                responseReasonPhrase = responseMessage.ReasonPhrase;

                if (responseMessage.IsSuccessStatusCode)
                {
                    return formatters != null && formatters.Length > 0 && formatters[0] != null ?
                        await responseMessage.Content.ReadAsAsync<T>(formatters, cancellationToken).ConfigureAwait(false) :
                        await responseMessage.Content.ReadAsAsync<T>(cancellationToken).ConfigureAwait(false);
                }

                error = await responseMessage.Content.ReadExceptionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return default(T);
            }
            catch (Exception ex)
            {
                error = new Exception($"Could not read data of type <{typeof(T)}> due to error: {responseReasonPhrase ?? "Unexpected Error"}", ex);
            }

            if (error != null)
            {
                throw error;
            }

            return default(T);
        }

        /// <summary>
        /// Convert the data in successful response and retrieve as the converted data
        /// </summary>
        /// <typeparam name="T">the Type to which the successful response data is converted to.</typeparam>
        /// <param name="response">the response data received</param>
        /// <param name="convertAsync">conversion function</param>
        public static async Task<T> ReadContentAsync<T>(
            this Task<HttpResponseMessage> response,
            Func<HttpContent, Task<T>> convertAsync,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same flow again, except that on success the body is produced by convertAsync.
            string responseReasonPhrase = null;
            Exception error;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var responseMessage = await response.ConfigureAwait(false);
                responseReasonPhrase = responseMessage.ReasonPhrase;

                if (responseMessage.IsSuccessStatusCode)
                {
                    // convertAsync does not receive the cancellation token. Its own failures,
                    // other than cancellation, are wrapped by the general catch.
                    return await convertAsync(responseMessage.Content).ConfigureAwait(false);
                }

                error = await responseMessage.Content.ReadExceptionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return default(T);
            }
            catch (Exception ex)
            {
                error = new Exception($"Could not read data of type <{typeof(T)}> due to error: {responseReasonPhrase ?? "Unexpected Error"}", ex);
            }

            if (error != null)
            {
                throw error;
            }

            return default(T);
        }
    }
}
