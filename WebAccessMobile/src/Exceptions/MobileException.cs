namespace Obnevio.WebAccessMobile.Exceptions
{
    using System;

    using Obnevio.WebAccessMobileResources;

    /// <summary>
    /// This class represents an exception that carries the source of the error and,
    /// optionally, an error code that determines the message shown to the user.
    /// </summary>
    public class MobileException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MobileException"/> class and uses the specified ErrorSource and message (error description). 
        /// </summary>
        /// <param name="errorSource">A ErrorSource enum to indicate the source of the error.</param>
        /// <param name="message">A text description of the error.</param>
        public MobileException(ErrorSource errorSource, string message)
            : this(errorSource, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MobileException"/> class and uses the specified ErrorSource,
        /// message (error description) and inner exception. 
        /// </summary>
        /// <param name="errorSource">A ErrorSource enum to indicate the source of the error.</param>
        /// <param name="message">A text description of the error.</param>
        /// <param name="innerException">Inner exception.</param>
        public MobileException(ErrorSource errorSource, string message, Exception innerException)
            : base(message, innerException)
        {
            // ErrorCode is left at 0 here, so ToJson reports code 0 for exceptions built from a
            // plain message.
            this.ErrorSource = errorSource;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MobileException"/> class and uses the specified ErrorSource and ErrorCode to generate message (error description). 
        /// </summary>
        /// <param name="errorSource">A ErrorSource enum to indicate the source of the error.</param>
        /// <param name="errorCode">Error code.</param>
        public MobileException(ErrorSource errorSource, int errorCode)
            : this(errorSource, errorCode, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MobileException"/> class and uses the specified ErrorSource ErrorCode
        /// and inner exception. 
        /// </summary>
        /// <param name="errorSource">A ErrorSource enum to indicate the source of the error.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="innerException">Inner exception.</param>
        public MobileException(ErrorSource errorSource, int errorCode, Exception innerException)
             : base(GetMessage(errorSource, errorCode), innerException)
        {
            this.ErrorSource = errorSource;
            // Message was built from the code when the exception was constructed, so setting
            // ErrorCode later through its public setter does not change Message.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the source of the error.
        /// </summary>
        public ErrorSource ErrorSource { get; private set; }

        /// <summary>
        /// Gets or sets the error code.
        /// This code value is used to determine the error message that is displayed to the user.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the error string code.
        /// The associated error string is displayed to the user.
        /// </summary>
        public string ErrorStringCode { get; set; }

        /// <summary>
        /// Gets the type string of the inner exception
        /// </summary>
        public string InnerExceptionTypeString
        {
            get
            {
                if (this.InnerException != null)
                {
                    // Type.ToString gives the namespace-qualified type name.
                    return this.InnerException.GetType().ToString();
                }

                // An empty string rather than null keeps the Type key a string when there is no
                // inner exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the exception message corresponding to the error code and error source.
        /// </summary>
        /// <param name="errorSource">A ErrorSource enum to indicate the source of the error.</param>
        /// <param name="errorCode">An error code from the JSON object.</param>
        /// <returns>A string representing the exception message.</returns>
        private static string GetMessage(ErrorSource errorSource, int errorCode)
        {
            // Only AddOn errors map codes to text; every other source gets an empty Message even
            // when a code is given.
            if (errorSource == ErrorSource.AddOn)
            {
                return GetAddOnMessage(errorCode);
            }

            return string.Empty;
        }

        /// <summary>
        /// For AddOn exceptions, the exception message corresponding to the error code is generated and returned here when the Mobile Exceptions are populated.
        /// </summary>
        /// <param name="errorCode">An error code from the JSON object representing the AddOn exception.</param>
        /// <returns>A string representing the exception message.</returns>
        private static string GetAddOnMessage(int errorCode)
        {
            // Enum.ToObject does not check that the code is defined, so an unknown number still
            // converts without throwing and falls through to the default branch, giving an empty
            // message.
            MobileErrorCode code = (MobileErrorCode)Enum.ToObject(typeof(MobileErrorCode), errorCode);

            // Each case must name a key present in the string table; several keys differ from the
            // enum member they serve, such as RememberMeDisabled mapping to the autologin key.
            switch (code)
            {
                case MobileErrorCode.SessionTimeOut:
                    return StringTable.GetString("EXCEPTION_SESSION_TIME_OUT");
                case MobileErrorCode.RememberMeDisabled:
                    return StringTable.GetString("EXCEPTION_AUTOLOGIN_NOT_ALLOWED_ON_REPO");
                case MobileErrorCode.LibraryNotFound:
                    return StringTable.GetString("EXCEPTION_LIBRARY_NOT_FOUND");
                case MobileErrorCode.DeviceBlocked:
                    return StringTable.GetString("EXCEPTION_DEVICE_BLOCKED");
                case MobileErrorCode.UsernamePasswordError:
                    return StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG");
                case MobileErrorCode.InvalidArgument:
                    return StringTable.GetString("EXCEPTION_INVALID_ARGUMENT");
                case MobileErrorCode.PasswordExpired:
                    return StringTable.GetString("PASSWORD_EXPIRED_EXCEPTION_WARNING");
                case MobileErrorCode.LoginBlocked:
                    return StringTable.GetString("EXCEPTION_ACCOUNT_BLACKLISTED");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Get the Json object for this Mobile exception.
        /// </summary>
        /// <returns>The Json Object</returns>
        public System.Collections.Generic.Dictionary<string, object> ToJson()
        {
            // StackTrace is null until the exception has been thrown, and ErrorStringCode stays
            // null unless a caller sets it, so clients must accept null for both keys.
            var exceptionObj = new System.Collections.Generic.Dictionary<string, object>
            {
                { Keys.ErrorCode              , this.ErrorCode },
                { Keys.ErrorSource            , (int)this.ErrorSource},
                { Keys.InnerType              , this.InnerExceptionTypeString },
                { Keys.Message                , this.Message },
                { Keys.StackTrace             , this.StackTrace },
                { Keys.ErrorStringCode        , this.ErrorStringCode }
            };
            return exceptionObj;
        }

        /// <summary>
        /// Json keys for Mobile exception.
        /// </summary>
        public static class Keys
        {
            /// <summary>
            /// These strings are the key names mobile clients read, so renaming any of them changes
            /// the payload those clients receive.
            /// </summary>
            public const string ErrorCode = "Code";
            public const string InnerType = "Type";
            public const string Message = "Message";
            public const string StackTrace = "StackTrace";
            public const string ErrorSource = "Source";
            public const string ErrorStringCode = "StringCode";
        }
    }
}
