// Stand-in for the outside FileStorage library (FileStorage.Core.Encodings), which no registry serves.
// Tells text content from binary content by its byte-order mark or by valid UTF-8 without control bytes.
using System.Text;

namespace FileStorage.Core.Encodings;

public static class TextEncodingDetector
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>The text encoding of the bytes, or null when they do not look like text.</summary>
    public static Encoding Detect(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8;
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode;
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        if (data.IsEmpty)
            return null;

        foreach (var b in data)
        {
            // Control bytes other than tab, line feed, form feed and carriage return mean binary data.
            if (b < 0x20 && b != 0x09 && b != 0x0A && b != 0x0C && b != 0x0D)
                return null;
        }

        // The sample may end inside a multi-byte character, so up to three trailing bytes are let go.
        for (var cut = 0; cut <= 3 && cut < data.Length; cut++)
        {
            try
            {
                StrictUtf8.GetCharCount(data[..^cut]);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
            }
        }

        return null;
    }
}
