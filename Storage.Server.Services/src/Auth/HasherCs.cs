/*
 * Computes SHA-256 digests of bytes or of text. Text is UTF-8 encoded first, so equal strings
 * always give the same 32-byte result.
 */
using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Services.Auth
{
    public sealed class HasherCs
    {
        public static byte[] Hash(string data)
        {
            return ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        public static byte[] Hash(byte[] data)
        {
            return ComputeHash(data);
        }

        private static HashAlgorithm GetAlg()
        {
            return SHA256.Create();
        }

        private static byte[] ComputeHash(byte[] data)
        {
            return GetAlg().ComputeHash(data);
        }
    }
}
