// Stand-in for the outside FileStorage library (FileStorage.Core.Helpers), which no registry serves.
// String helpers the callers use: the SHA-1 text that storage keys and machine keys are made from.
using System.Security.Cryptography;
using System.Text;

namespace FileStorage.Core.Helpers;

public static class StringHelper
{
    /// <summary>SHA-1 of the UTF-8 bytes of the text, as 40 upper-case hex digits.</summary>
    public static string GetSha1Hash(this string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>True for null or "".</summary>
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
