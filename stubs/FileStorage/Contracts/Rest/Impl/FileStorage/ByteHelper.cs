// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.FileStorage), which no registry serves.
// Hash helper used to turn client file names into fixed, safe names of temporary files.
using System.Security.Cryptography;
using System.Text;

namespace FileStorage.Contracts.Rest.Impl.FileStorage;

public static class ByteHelper
{
    /// <summary>MD5 of the UTF-8 bytes of the text, as 32 upper-case hex digits.</summary>
    public static string GetHashMd5(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
