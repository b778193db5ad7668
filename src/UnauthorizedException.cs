/*
 * Raised for an error response whose ExceptionData Status is 401.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;

    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }
}
