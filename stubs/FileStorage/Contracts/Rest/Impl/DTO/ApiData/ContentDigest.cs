// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.DTO.ApiData), which no registry serves.
// Size and hashes of a content, computed by reading it once.
using System.Security.Cryptography;

namespace FileStorage.Contracts.Rest.Impl.DTO.ApiData;

public sealed class ContentDigest
{
    public long Size { get; set; }

    /// <summary>SHA-1, upper-case hex.</summary>
    public string Sha1 { get; set; }

    /// <summary>MD5, upper-case hex.</summary>
    public string Md5 { get; set; }

    /// <summary>Reads the stream from its current position to the end.</summary>
    public static ContentDigest Compute(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[81920];
        long size = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            sha1.AppendData(buffer, 0, read);
            md5.AppendData(buffer, 0, read);
            size += read;
        }

        return new ContentDigest
        {
            Size = size,
            Sha1 = Convert.ToHexString(sha1.GetHashAndReset()),
            Md5 = Convert.ToHexString(md5.GetHashAndReset())
        };
    }
}
