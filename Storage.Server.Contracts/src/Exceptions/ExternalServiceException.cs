/*
 * Exception type that only forwards a message to BaseException.
 */
namespace Storage.Server.Contracts.Exceptions
{
    public class ExternalServiceException : BaseException
    {
        public ExternalServiceException(string message) : base(message)
        { }
    }
}
