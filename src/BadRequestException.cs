/*
 * Raised for an error response whose ExceptionData Status is 400.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;

    public class BadRequestException : Exception
    {
        public BadRequestException(string message) : base(message)
        {
        }
    }
}
