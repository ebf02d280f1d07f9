/*
 * Response shape that carries one authentication token string and has no behaviour.
 */
using Storage.Server.Contracts.Interface;

namespace Storage.Server.Services.Web
{
    public sealed class ApiEmailAuthResponse 
    {
        public string AuthToken { get; set; }
    }
}
