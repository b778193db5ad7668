/*
 * Stand-in for the maker's RaldaNo.Data package, which cannot be had: the error body a REST
 * service sends and the exception types the library checks.
 */
namespace RaldaNo.Data
{
    public enum OutputDataExceptionTypeEnum
    {
        ProviderNotFound = 1,
        Custom = 2,
    }

    public class ExceptionData
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public int ExceptionType { get; set; }
        public string StackTrace { get; set; }

        /// <summary>
        /// True when the data carries neither a status nor a message.
        /// </summary>
        public bool IsEmpty => Status == 0 && string.IsNullOrEmpty(Message);
    }
}
