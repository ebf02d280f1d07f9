using System.Net;
using Storage.Server.Common.Consts;

namespace Storage.Server.Common.Exceptions
{
    public sealed partial class ApiException
    {
        /// <summary>
        /// Passes on the HTTP status of a failed call to another server; the values of
        /// <see cref="ApiStatusCode"/> are HTTP statuses.
        /// </summary>
        public ApiException(HttpStatusCode code, string message) : this((ApiStatusCode)(int)code, message)
        {
        }
    }
}
