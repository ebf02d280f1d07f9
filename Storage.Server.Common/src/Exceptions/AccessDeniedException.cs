using System;

namespace Storage.Server.Common.Exceptions
{
    /// <summary>
    /// The current user has no right to the requested object. The error handling middleware answers
    /// it with 406 "Access denied".
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
        {
        }

        public AccessDeniedException(string message) : base(message)
        {
        }

        public AccessDeniedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
