/*
 * Stand-in for the maker's RaldaNo.Logger package, which cannot be had: only the members the
 * library calls. Log wrappers hand every call on to log4net.
 */
namespace RaldaNo.Logger
{
    using System;
    using System.Text;
    using log4net;

    public interface ILogWrapper
    {
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public static class LogWrapperManager
    {
        public static ILogWrapper GetLogWrapper(Type type) => new LogWrapper(LogManager.GetLogger(type));

        private class LogWrapper : ILogWrapper
        {
            private readonly ILog m_Log;

            public LogWrapper(ILog log)
            {
                m_Log = log;
            }

            public void Debug(object message) => m_Log.Debug(message);
            public void Info(object message) => m_Log.Info(message);
            public void Warn(object message) => m_Log.Warn(message);
            public void Error(object message) => m_Log.Error(message);
            public void Error(object message, Exception exception) => m_Log.Error(message, exception);
            public void DebugFormat(string format, params object[] args) => m_Log.DebugFormat(format, args);
            public void InfoFormat(string format, params object[] args) => m_Log.InfoFormat(format, args);
            public void WarnFormat(string format, params object[] args) => m_Log.WarnFormat(format, args);
            public void ErrorFormat(string format, params object[] args) => m_Log.ErrorFormat(format, args);
        }
    }

    public static class GlobalTools
    {
        /// <summary>
        /// The exception's message followed by those of its inner exceptions.
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            var message = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message.Append(" ").Append(inner.Message);
            }
            return message.ToString();
        }
    }
}
