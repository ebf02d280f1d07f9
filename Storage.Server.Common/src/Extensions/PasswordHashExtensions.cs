using System;
using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// The password hash of accounts made before the current hashing (salted by the contact's external id):
    /// Base64 of SHA-512 over the password's ASCII bytes, as UserManager.Create still stores it.
    /// </summary>
    public static class PasswordHashExtensions
    {
        /// <summary>
        /// The old-format hash of the password; a null password hashes as an empty one.
        /// </summary>
        public static string GetPasswordHash(this string password)
        {
            var data = Encoding.ASCII.GetBytes(password ?? string.Empty);
            return Convert.ToBase64String(SHA512.HashData(data));
        }
    }
}
