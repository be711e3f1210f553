using System;

namespace evritra.mivenor.service.common.log
{
    /// <summary>
    /// Every level goes to standard error, stamped with local time.
    /// </summary>
    public class LogHelper
    {
        private static readonly LogHelper mLogInstance = new LogHelper();

        public static LogHelper LogInstance
        {
            get
            {
                return mLogInstance;
            }
        }

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args, null);
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", format, args, null);
        }

        /// <summary>
        /// The message is never passed to string.Format, so braces in it are printed as they are.
        /// </summary>
        public void Error(string message, Exception exception)
        {
            Write("ERROR", message, null, exception);
        }

        private void Write(string level, string format, object[] args, Exception exception)
        {
            // format only when args are given, messages may be pre-formatted
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            // Only the exception's type name and message are written, not its stack trace.
            string error = exception != null ? exception.GetType().Name + ": " + exception.Message : string.Empty;

            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, level, message, error);
        }
    }
}
