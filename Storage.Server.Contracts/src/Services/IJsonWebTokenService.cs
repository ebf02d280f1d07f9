using System.Threading.Tasks;

using Storage.Server.Contracts.Services.Entities;

namespace Storage.Server.Contracts.Services
{
    /// <summary>
    /// JSON Web Token service.
    /// </summary>
    public interface IJsonWebTokenService
    {
        /// <summary>
        /// Generate token asynchronously.
        /// </summary>
        /// <param name="payload">An object with the payload.</param>
        /// <returns>Returns token entity with access token and expiration info.</returns>
        Task<IJsonWebTokenTuple> GenerateTokenAsync(object payload);

        /// <summary>
        /// Generate token.
        /// </summary>
        /// <param name="payload">An object with the payload.</param>
        /// <returns>Returns token entity with access token and expiration info.</returns>
        IJsonWebTokenTuple GenerateToken(object payload);

        /// <summary>
        /// Decode the token.
        /// </summary>
        /// <param name="jwt">The JWT to decode.</param>
        /// <param name="throwOnExpiredToken">A value indicating whether an exception should be thrown if the token is expired.</param>
        /// <returns>Returns the decoded token.</returns>
        TToken DecodeToken<TToken>(string jwt, bool throwOnExpiredToken);

        /// <summary>
        /// Decode the token asynchronously.
        /// </summary>
        /// <param name="jwt">The JWT to decode.</param>
        /// <param name="throwOnExpiredToken">A value indicating whether an exception should be thrown if the token is expired.</param>
        /// <returns>Returns the decoded token.</returns>
        Task<TToken> DecodeTokenAsync<TToken>(string jwt, bool throwOnExpiredToken);
    }
}
