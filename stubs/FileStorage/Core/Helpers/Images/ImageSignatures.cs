// Stand-in for the outside FileStorage library (FileStorage.Core.Helpers.Images), which no registry serves.
// Leading-byte signatures of image formats, used by FileSignatureDetector.
using FileStorage.Core.Models;

namespace FileStorage.Core.Helpers.Images;

public static class ImageSignatures
{
    /// <summary>The image type the header starts with, or null.</summary>
    public static FileSignature Match(ReadOnlySpan<byte> header)
    {
        if (StartsWith(header, 0xFF, 0xD8, 0xFF))
            return new FileSignature("image/jpeg", ".jpg");
        if (StartsWith(header, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
            return new FileSignature("image/png", ".png");
        if (StartsWith(header, (byte)'G', (byte)'I', (byte)'F', (byte)'8'))
            return new FileSignature("image/gif", ".gif");
        if (StartsWith(header, (byte)'B', (byte)'M'))
            return new FileSignature("image/bmp", ".bmp");
        if (StartsWith(header, 0x49, 0x49, 0x2A, 0x00) || StartsWith(header, 0x4D, 0x4D, 0x00, 0x2A))
            return new FileSignature("image/tiff", ".tif");
        if (StartsWith(header, 0x00, 0x00, 0x01, 0x00))
            return new FileSignature("image/x-icon", ".ico");
        if (header.Length >= 12 && StartsWith(header, (byte)'R', (byte)'I', (byte)'F', (byte)'F')
            && header[8] == (byte)'W' && header[9] == (byte)'E' && header[10] == (byte)'B' && header[11] == (byte)'P')
            return new FileSignature("image/webp", ".webp");
        return null;
    }

    internal static bool StartsWith(ReadOnlySpan<byte> header, params byte[] signature)
        => header.Length >= signature.Length && header[..signature.Length].SequenceEqual(signature);
}
