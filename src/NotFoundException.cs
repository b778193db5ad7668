/*
 * Raised for an error response whose ExceptionData Status is 404.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;

    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
