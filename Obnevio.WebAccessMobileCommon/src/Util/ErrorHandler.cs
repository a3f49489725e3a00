using System;
using System.Linq;
using System.Reflection;
using Obnevio.RepositoryAccess;
using LogLevel = Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Brings the errors of the repository, the COM layer and the framework into one form before
    /// they are shown or passed on: the exception is unwrapped from reflection and task wrappers
    /// and logged, and the error that caused it is returned.
    /// </summary>
    public static class ErrorHandler
    {
        // COM errors of the repository carry the repository error code in the low word of an
        // HRESULT of the interface facility (0x8004xxxx).
        private const int FacilityItfMask = unchecked((int)0xFFFF0000);
        private const int FacilityItf = unchecked((int)0x80040000);

        /// <summary>
        /// Logs the error at the important level and returns it in its standard form.
        /// </summary>
        public static Exception Standardize(Exception e)
        {
            return Standardize(e, LogLevel.Important);
        }

        /// <summary>
        /// Logs the error at the default (important) level and returns it in its standard form.
        /// </summary>
        public static Exception Standardize(Exception e, LogOptions options)
        {
            return Standardize(e);
        }

        /// <summary>
        /// Logs the error at the given level and returns it in its standard form.
        /// </summary>
        public static Exception Standardize(Exception e, LogLevel level)
        {
            Exception cause = Unwrap(e);
            if (cause != null)
            {
                AppServerLogger.LogException(cause, level);
            }
            return cause;
        }

        /// <summary>
        /// Returns the repository error code of an HRESULT; other values are returned unchanged.
        /// </summary>
        public static int ConvertToLfError(int errorCode)
        {
            if ((errorCode & FacilityItfMask) == FacilityItf)
            {
                return errorCode & 0xFFFF;
            }
            return errorCode;
        }

        /// <summary>
        /// Returns the error of a failed long operation of the repository, or null when it did not
        /// fail. The messages of its sub-errors make the message.
        /// </summary>
        public static Exception GetLongOperationException(LongOperation longOp)
        {
            if (longOp == null || longOp.ErrorCode == 0)
            {
                return null;
            }
            LongOperationError[] subErrors = longOp.GetSubErrors() ?? new LongOperationError[0];
            string message = string.Join(Environment.NewLine, subErrors.Select(err => err.Message).Where(m => !string.IsNullOrEmpty(m)));
            return new ObnevioRepositoryException(longOp.ErrorCode, message);
        }

        /// <summary>
        /// Returns the message of an error object (an exception or any other value).
        /// </summary>
        public static string GetErrorObjectMessage(object error)
        {
            if (error == null)
            {
                return string.Empty;
            }
            Exception exception = error as Exception;
            return exception != null ? exception.Message : error.ToString();
        }

        private static Exception Unwrap(Exception e)
        {
            while (e != null && e.InnerException != null &&
                   (e is TargetInvocationException || (e is AggregateException && ((AggregateException)e).InnerExceptions.Count == 1)))
            {
                e = e.InnerException;
            }
            return e;
        }
    }
}
