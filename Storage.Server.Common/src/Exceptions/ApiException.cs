/*
 * Carries an API failure as an ApiStatusCode, plus an optional numeric error code and an optional
 * result object. Every constructor chains down to the three-argument base constructor, which alone
 * sets Code. When no message is given, GetMessage supplies a default text for the code.
 */
using System;
using Storage.Server.Common.Consts;

namespace Storage.Server.Common.Exceptions
{
    public sealed partial class ApiException : Exception
    {
        /// <summary>
        ///     Status code
        /// </summary>
        public ApiStatusCode Code { get; }
        /// <summary>
        /// Zero unless one of the constructors taking errorCodes is used.
        /// </summary>
        public int ErrorCodes { get; }

        /// <summary>
        ///     Result object
        /// </summary>
        public object Object { get; set; }

        public ApiException() : this(ApiStatusCode.UnknownError)
        {
        }

        /// <summary>
        /// Passes a null message, so the base Exception falls back to its own default message text.
        /// </summary>
        public ApiException(ApiStatusCode code, int errorCodes) : this(code, null, (Exception)null)
        {
            ErrorCodes = errorCodes;
        }

        public ApiException(ApiStatusCode code, int errorCodes, string message) : this(code, message)
        {
            ErrorCodes = errorCodes;
        }

        public ApiException(ApiStatusCode code, int errorCodes, string message, object obj) : this(code, message)
        {
            ErrorCodes = errorCodes;
            Object = obj;
        }

        public ApiException(ApiStatusCode code, string message, object obj) : this(code, message)
        {
            Object = obj;
        }

        public ApiException(Exception exception) : this(ApiStatusCode.UnknownError, exception)
        {
        }

        public ApiException(ApiStatusCode code) : this(code, GetMessage(code, null), null)
        {
        }

        /// <summary>
        /// The null literal binds to the Exception overload, because Exception is more specific
        /// than object.
        /// </summary>
        public ApiException(ApiStatusCode code, string message) : this(code, message, null)
        {
        }

        public ApiException(ApiStatusCode code, Exception exception) : this(code, GetMessage(code, exception), exception)
        {
        }

        public ApiException(ApiStatusCode code, string message, Exception exception) : base(message, exception)
        {
            Code = code;
        }

        public static string GetMessage(ApiStatusCode code, Exception exception)
        {
            switch (code)
            {
                case ApiStatusCode.Forbidden:
                    // For Forbidden, a non-empty message from the wrapped exception overrides the
                    // fixed text.
                    if (!string.IsNullOrEmpty(exception?.Message))
                        return exception.Message;

                    return "Доступ запрещён";

                case ApiStatusCode.AuthError:
                    return "Неверный логин или пароль.";
                // Any other code, including UnknownError, yields an empty message.
                default:
                    return string.Empty;
            }
        }
    }
}
