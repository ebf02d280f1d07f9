/*
 * Identifies a file's type from its leading bytes, independent of its name. Detect copies at most
 * the first 8192 bytes of a seekable stream into a buffer. DetectHeader tests that buffer against
 * signatures in a fixed order, and the first match wins. StartsWith, HasAscii and ContainsAscii do
 * the byte matching, while DetectIsoBaseMediaType, IsMp3Frame, IsAdts and IsText handle formats
 * that need more than a fixed prefix. A match is reported as reliable; anything else yields the
 * generic type marked unreliable.
 */
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Impl.FileGroups;

public sealed class FileTypeDetector : IFileTypeDetector
{
    private const int HeaderSize = 8192;
    private const string GenericMimeType = "application/octet-stream";

    /// <summary>
    /// Определяет фактический тип по первым магическим байтам файла. Поток возвращается
    /// в исходную позицию и не закрывается.
    /// </summary>
    public FileTypeDetectionResult Detect(Stream stream)
    {
        // Seeking is required both to read from offset 0 and to restore the position afterwards.
        // An empty stream counts as unknown rather than as text. These exits happen before the
        // position is saved, so the stream is left untouched.
        if (stream is null || !stream.CanRead || !stream.CanSeek || stream.Length == 0)
            return Unknown();

        var originalPosition = stream.Position;
        try
        {
            stream.Position = 0;
            var header = new byte[Math.Min(HeaderSize, stream.Length)];
            // A single Read may return fewer bytes than requested. The buffer is then cut to what
            // was read, so trailing zeros are not mistaken for content, which would trip IsText's
            // zero-byte rule.
            var read = stream.Read(header, 0, header.Length);
            if (read <= 0)
                return Unknown();
            if (read != header.Length)
                Array.Resize(ref header, read);

            return DetectHeader(header);
        }
        catch (IOException)
        {
            return Unknown();
        }
        finally
        {
            // Runs on every path, including the early returns inside the try and the caught
            // IOException; other exceptions also pass through here before propagating.
            stream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Order matters where signatures overlap. The four-byte prefix shared by the WebP, AVI and WAV
    /// checks is told apart by the tag at offset 8. ZIP-based office files come back as plain
    /// application/zip. IsText runs last, so any binary signature takes precedence over text.
    /// </summary>
    private static FileTypeDetectionResult DetectHeader(byte[] header)
    {
        if (StartsWith(header, (byte)0x4D, (byte)0x5A))
            return Reliable("application/x-msdownload");
        if (StartsWith(header, (byte)0x7F, (byte)0x45, (byte)0x4C, (byte)0x46))
            return Reliable("application/x-executable");
        if (StartsWith(header, (byte)0xCF, (byte)0xFA, (byte)0xED, (byte)0xFE)
            || StartsWith(header, (byte)0xCE, (byte)0xFA, (byte)0xED, (byte)0xFE)
            || StartsWith(header, (byte)0xFE, (byte)0xED, (byte)0xFA, (byte)0xCF)
            || StartsWith(header, (byte)0xFE, (byte)0xED, (byte)0xFA, (byte)0xCE))
        {
            return Reliable("application/x-mach-binary");
        }
        if (StartsWith(header, (byte)0x25, (byte)0x50, (byte)0x44, (byte)0x46, (byte)0x2D))
            return Reliable("application/pdf");
        if (StartsWith(header, (byte)0x89, (byte)0x50, (byte)0x4E, (byte)0x47, (byte)0x0D, (byte)0x0A, (byte)0x1A, (byte)0x0A))
            return Reliable("image/png");
        if (StartsWith(header, (byte)0xFF, (byte)0xD8, (byte)0xFF))
            return Reliable("image/jpeg");
        if (StartsWith(header, (byte)0x47, (byte)0x49, (byte)0x46, (byte)0x38, (byte)0x37, (byte)0x61)
            || StartsWith(header, (byte)0x47, (byte)0x49, (byte)0x46, (byte)0x38, (byte)0x39, (byte)0x61))
        {
            return Reliable("image/gif");
        }
        if (StartsWith(header, (byte)0x42, (byte)0x4D))
            return Reliable("image/bmp");
        if (StartsWith(header, (byte)0x00, (byte)0x00, (byte)0x01, (byte)0x00))
            return Reliable("image/x-icon");
        if (StartsWith(header, (byte)0x49, (byte)0x49, (byte)0x2A, (byte)0x00)
            || StartsWith(header, (byte)0x4D, (byte)0x4D, (byte)0x00, (byte)0x2A))
        {
            return Reliable("image/tiff");
        }
        if (StartsWith(header, (byte)0x52, (byte)0x49, (byte)0x46, (byte)0x46) && HasAscii(header, 8, "WEBP"))
            return Reliable("image/webp");
        if (StartsWith(header, (byte)0x50, (byte)0x4B, (byte)0x03, (byte)0x04)
            || StartsWith(header, (byte)0x50, (byte)0x4B, (byte)0x05, (byte)0x06)
            || StartsWith(header, (byte)0x50, (byte)0x4B, (byte)0x07, (byte)0x08))
        {
            return Reliable("application/zip");
        }
        if (StartsWith(header, (byte)0x52, (byte)0x61, (byte)0x72, (byte)0x21, (byte)0x1A, (byte)0x07))
            return Reliable("application/vnd.rar");
        if (StartsWith(header, (byte)0x37, (byte)0x7A, (byte)0xBC, (byte)0xAF, (byte)0x27, (byte)0x1C))
            return Reliable("application/x-7z-compressed");
        if (StartsWith(header, (byte)0x1F, (byte)0x8B))
            return Reliable("application/gzip");
        if (StartsWith(header, (byte)0x42, (byte)0x5A, (byte)0x68))
            return Reliable("application/x-bzip2");
        if (StartsWith(header, (byte)0xFD, (byte)0x37, (byte)0x7A, (byte)0x58, (byte)0x5A, (byte)0x00))
            return Reliable("application/x-xz");
        // 262 is the marker offset 257 plus its five characters, the same bound HasAscii checks
        // itself.
        if (header.Length >= 262 && HasAscii(header, 257, "ustar"))
            return Reliable("application/x-tar");
        if (StartsWith(header, (byte)0xD0, (byte)0xCF, (byte)0x11, (byte)0xE0, (byte)0xA1, (byte)0xB1, (byte)0x1A, (byte)0xE1))
            return Reliable("application/x-ole-storage");
        if (StartsWith(header, (byte)0x41, (byte)0x54, (byte)0x26, (byte)0x54, (byte)0x46, (byte)0x4F, (byte)0x52, (byte)0x4D)
            && header.Length >= 16 && (HasAscii(header, 12, "DJVU") || HasAscii(header, 12, "DJVM")))
        {
            return Reliable("image/vnd.djvu");
        }
        if (StartsWith(header, (byte)0x30, (byte)0x26, (byte)0xB2, (byte)0x75, (byte)0x8E, (byte)0x66, (byte)0xCF, (byte)0x11,
            (byte)0xA6, (byte)0xD9, (byte)0x00, (byte)0xAA, (byte)0x00, (byte)0x62, (byte)0xCE, (byte)0x6C))
        {
            return Reliable("video/x-ms-asf");
        }
        // The container prefix alone is not enough: "webm" must also appear somewhere in the
        // inspected bytes, which ContainsAscii finds by a linear scan.
        if (StartsWith(header, (byte)0x1A, (byte)0x45, (byte)0xDF, (byte)0xA3) && ContainsAscii(header, "webm"))
            return Reliable("video/webm");
        if (StartsWith(header, (byte)0x00, (byte)0x00, (byte)0x01, (byte)0xBA) || StartsWith(header, (byte)0x00, (byte)0x00, (byte)0x01, (byte)0xB3))
            return Reliable("video/mpeg");
        if (StartsWith(header, (byte)0x52, (byte)0x49, (byte)0x46, (byte)0x46) && HasAscii(header, 8, "AVI "))
            return Reliable("video/x-msvideo");
        // A null result means no recognized ftyp brand, and detection goes on to the audio checks.
        var isoMime = DetectIsoBaseMediaType(header);
        if (!string.IsNullOrEmpty(isoMime))
            return Reliable(isoMime);
        if (StartsWith(header, (byte)0x49, (byte)0x44, (byte)0x33) || IsMp3Frame(header))
            return Reliable("audio/mpeg");
        if (StartsWith(header, (byte)0x52, (byte)0x49, (byte)0x46, (byte)0x46) && HasAscii(header, 8, "WAVE"))
            return Reliable("audio/wav");
        if (HasAscii(header, 0, "fLaC"))
            return Reliable("audio/flac");
        if (HasAscii(header, 0, "FORM") && (HasAscii(header, 8, "AIFF") || HasAscii(header, 8, "AIFC")))
            return Reliable("audio/aiff");
        if (header.Length >= 24 && HasAscii(header, 0, ".snd"))
            return Reliable("audio/basic");
        if (HasAscii(header, 0, "OggS"))
            return Reliable("application/ogg");
        if (HasAscii(header, 0, "ADIF") || IsAdts(header))
            return Reliable("audio/aac");
        if (IsText(header))
            return Reliable("text/plain");

        return Unknown();
    }

    /// <summary>
    /// Fails at once when source is shorter than the signature, so short headers cannot cause index
    /// errors; otherwise each byte must equal the signature byte at the same index.
    /// </summary>
    private static bool StartsWith(byte[] source, params byte[] signature)
    {
        return source.Length >= signature.Length
            && !signature.Where((value, index) => source[index] != value).Any();
    }

    /// <summary>
    /// Each byte is compared with the character code, so only ASCII text in value can match. A
    /// range that runs past the end returns false instead of throwing.
    /// </summary>
    private static bool HasAscii(byte[] source, int offset, string value)
    {
        if (source.Length < offset + value.Length) return false;
        for (var index = 0; index < value.Length; index++)
        {
            if (source[offset + index] != value[index]) return false;
        }
        return true;
    }

    private static bool ContainsAscii(byte[] source, string value)
    {
        if (source.Length < value.Length)
            return false;

        for (var offset = 0; offset <= source.Length - value.Length; offset++)
        {
            if (HasAscii(source, offset, value)) return true;
        }
        return false;
    }

    /// <summary>
    /// Needs "ftyp" at offset 4 and reads the four-character brand at offsets 8 to 11. Example:
    /// brand "M4A " gives audio/mp4, and unrecognized brands return null.
    /// </summary>
    private static string? DetectIsoBaseMediaType(byte[] header)
    {
        if (header.Length < 12 || !HasAscii(header, 4, "ftyp"))
            return null;

        var brand = System.Text.Encoding.ASCII.GetString(header, 8, 4);
        return brand is "M4A " or "M4B " or "M4P "
            ? "audio/mp4"
            : brand is "qt  "
                ? "video/quicktime"
                : brand is "F4V " or "F4P "
                    ? "video/x-f4v"
                    : brand is "isom" or "iso2" or "mp41" or "mp42" or "avc1" or "dash" or "MSNV" or "M4V "
                        ? "video/mp4"
                        : null;
    }

    /// <summary>
    /// Worked example of the mask: second byte 0xF1 &amp; 0xF6 = 0xF0 matches, while 0xFB &amp;
    /// 0xF6 = 0xF2 does not, because the bits the mask keeps below the top four must be zero.
    /// </summary>
    private static bool IsAdts(byte[] header)
        => header.Length >= 2 && header[0] == 0xFF && (header[1] & 0xF6) == 0xF0;

    /// <summary>
    /// Worked example: bytes FF FB 90 give version 3, layer 1, bitrate index 9 and sampling index
    /// 0, so the frame is accepted. Layer 0 is rejected, which keeps headers matched by IsAdts out
    /// of this branch.
    /// </summary>
    private static bool IsMp3Frame(byte[] header)
    {
        if (header.Length < 4 || header[0] != 0xFF || (header[1] & 0xE0) != 0xE0)
            return false;
        var version = (header[1] >> 3) & 0x03;
        var layer = (header[1] >> 1) & 0x03;
        var bitrate = (header[2] >> 4) & 0x0F;
        var sampling = (header[2] >> 2) & 0x03;
        return version != 0x01 && layer == 0x01 && bitrate is > 0 and < 15 && sampling != 0x03;
    }

    /// <summary>
    /// The UTF-16 byte-order checks come first because UTF-16 text contains zero bytes, which the
    /// next rule rejects. Both decoders are built to throw on invalid data, so TryDecode can refuse
    /// malformed input.
    /// </summary>
    private static bool IsText(byte[] source)
    {
        if (StartsWith(source, (byte)0xFF, (byte)0xFE)
            && TryDecode(source, new System.Text.UnicodeEncoding(false, true, true)))
        {
            return true;
        }
        if (StartsWith(source, (byte)0xFE, (byte)0xFF)
            && TryDecode(source, new System.Text.UnicodeEncoding(true, true, true)))
        {
            return true;
        }

        if (source.Any(static value => value == 0))
            return false;

        // Tab through carriage return (0x09 to 0x0D) are not counted. The allowance is one control
        // byte per hundred, but at least one, so a full 8192-byte header tolerates 81 and a
        // 50-byte file tolerates 1.
        var controls = source.Count(static value => value < 0x09 || (value > 0x0D && value < 0x20));
        if (controls > Math.Max(1, source.Length / 100))
            return false;

        try
        {
            // The strict decoder throws on invalid UTF-8. flush is false, so a multibyte character
            // cut off at the end of the buffer stays pending instead of failing the check.
            _ = new System.Text.UTF8Encoding(false, true).GetDecoder().GetCharCount(source, 0, source.Length, false);
            return true;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }
    }

    private static bool TryDecode(byte[] source, System.Text.Encoding encoding)
    {
        try
        {
            _ = encoding.GetString(source);
            return true;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }
    }

    private static FileTypeDetectionResult Reliable(string mimeType)
        => new() { MimeType = mimeType, IsReliable = true };

    private static FileTypeDetectionResult Unknown()
        => new() { MimeType = GenericMimeType, IsReliable = false };
}
