using Storage.Server.Common.Consts;

namespace Storage.Server.Common.Exceptions
{
    public sealed partial class ApiException
    {
        /// <summary>
        /// Named form used by LocalCustomerService of 006 (<c>status:</c>, <c>statusCode:</c>, <c>message:</c>):
        /// <paramref name="statusCode"/> is the API error code, kept in <see cref="ErrorCodes"/> (0 when not given).
        /// </summary>
        public ApiException(ApiStatusCode status, string message, int statusCode = 0) : this(status, statusCode, message)
        {
        }
    }
}
