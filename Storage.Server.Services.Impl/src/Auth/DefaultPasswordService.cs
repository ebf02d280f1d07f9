using System;
using System.Security.Cryptography;
using System.Text;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.Auth
{
	/// <summary>
	/// Password hashes salted by the contact's external id. A client may send the client-side hash
	/// (<see cref="GetClientPassword"/>) instead of the plain password; <see cref="GetHash"/> of a
	/// plain password equals <see cref="GetHashNew"/> of its client-side hash, so both sign-in forms
	/// match the same stored hash. <see cref="GetHashDefault"/> is the older salted form that
	/// AuthTokenService still accepts once and then rewrites.
	/// </summary>
	public sealed class DefaultPasswordService : IPasswordService
	{
		private const int Iterations = 100_000;
		private const int HashSize = 32;

		/// <inheritdoc />
		public string GetHash(string password, string externalId)
		{
			return GetHashNew(GetClientPassword(password), externalId);
		}

		/// <inheritdoc />
		public string GetHashNew(string password, string externalId)
		{
			var salt = Encoding.UTF8.GetBytes("storage:" + (externalId ?? string.Empty));
			var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, Iterations,
				HashAlgorithmName.SHA256, HashSize);
			return Convert.ToBase64String(hash);
		}

		/// <inheritdoc />
		public string GetClientPassword(string password)
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty))).ToLowerInvariant();
		}

		/// <inheritdoc />
		public string GetHashDefault(string password, string externalId)
		{
			var data = Encoding.UTF8.GetBytes((externalId ?? string.Empty) + (password ?? string.Empty));
			return Convert.ToBase64String(SHA512.HashData(data));
		}
	}
}
