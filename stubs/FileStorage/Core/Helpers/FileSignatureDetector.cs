// Stand-in for the outside FileStorage library (FileStorage.Core.Helpers), which no registry serves.
// Finds a file's type from its leading bytes (magic numbers), as DocumentService asks for a MIME type.
using System.Text;
using FileStorage.Core.Encodings;
using FileStorage.Core.Helpers.Images;
using FileStorage.Core.Models;

namespace FileStorage.Core.Helpers;

public static class FileSignatureDetector
{
    private const int HeaderLength = 4096;

    /// <summary>
    /// Reads up to 4 KB from the stream's current position and returns the type they show, or null
    /// when nothing is recognised. The stream is left where reading stopped.
    /// </summary>
    public static FileSignature Detect(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var buffer = new byte[HeaderLength];
        var read = 0;
        int count;
        while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
            read += count;
        return Detect(new ReadOnlySpan<byte>(buffer, 0, read));
    }

    private static FileSignature Detect(ReadOnlySpan<byte> header)
    {
        if (header.IsEmpty)
            return null;

        var image = ImageSignatures.Match(header);
        if (image != null)
            return image;

        if (ImageSignatures.StartsWith(header, (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-'))
            return new FileSignature("application/pdf", ".pdf");
        if (ImageSignatures.StartsWith(header, 0x50, 0x4B, 0x03, 0x04) || ImageSignatures.StartsWith(header, 0x50, 0x4B, 0x05, 0x06))
            return DetectZip(header);
        if (ImageSignatures.StartsWith(header, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1))
            return new FileSignature("application/x-ole-storage", ".doc");
        if (ImageSignatures.StartsWith(header, 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07))
            return new FileSignature("application/vnd.rar", ".rar");
        if (ImageSignatures.StartsWith(header, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C))
            return new FileSignature("application/x-7z-compressed", ".7z");
        if (ImageSignatures.StartsWith(header, 0x1F, 0x8B))
            return new FileSignature("application/gzip", ".gz");
        if (ImageSignatures.StartsWith(header, (byte)'I', (byte)'D', (byte)'3'))
            return new FileSignature("audio/mpeg", ".mp3");
        if (ImageSignatures.StartsWith(header, (byte)'O', (byte)'g', (byte)'g', (byte)'S'))
            return new FileSignature("audio/ogg", ".ogg");
        if (header.Length >= 12 && ImageSignatures.StartsWith(header, (byte)'R', (byte)'I', (byte)'F', (byte)'F')
            && header[8] == (byte)'W' && header[9] == (byte)'A' && header[10] == (byte)'V' && header[11] == (byte)'E')
            return new FileSignature("audio/wav", ".wav");
        if (header.Length >= 12 && header[4] == (byte)'f' && header[5] == (byte)'t' && header[6] == (byte)'y' && header[7] == (byte)'p')
            return new FileSignature("video/mp4", ".mp4");
        if (ImageSignatures.StartsWith(header, 0x1A, 0x45, 0xDF, 0xA3))
            return new FileSignature("video/webm", ".webm");

        var encoding = TextEncodingDetector.Detect(header);
        if (encoding != null)
            return DetectText(header, encoding);

        return null;
    }

    private static FileSignature DetectZip(ReadOnlySpan<byte> header)
    {
        // Office Open XML and OpenDocument files are zip archives; their first entries name them.
        var text = Encoding.ASCII.GetString(header);
        if (text.Contains("mimetypeapplication/vnd.oasis.opendocument.text", StringComparison.Ordinal))
            return new FileSignature("application/vnd.oasis.opendocument.text", ".odt");
        if (text.Contains("mimetypeapplication/vnd.oasis.opendocument.spreadsheet", StringComparison.Ordinal))
            return new FileSignature("application/vnd.oasis.opendocument.spreadsheet", ".ods");
        if (text.Contains("mimetypeapplication/vnd.oasis.opendocument.presentation", StringComparison.Ordinal))
            return new FileSignature("application/vnd.oasis.opendocument.presentation", ".odp");
        if (text.Contains("word/", StringComparison.Ordinal))
            return new FileSignature("application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".docx");
        if (text.Contains("xl/", StringComparison.Ordinal))
            return new FileSignature("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx");
        if (text.Contains("ppt/", StringComparison.Ordinal))
            return new FileSignature("application/vnd.openxmlformats-officedocument.presentationml.presentation", ".pptx");
        return new FileSignature("application/zip", ".zip");
    }

    private static FileSignature DetectText(ReadOnlySpan<byte> header, Encoding encoding)
    {
        var text = encoding.GetString(header).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && text.Contains("<svg", StringComparison.OrdinalIgnoreCase)))
            return new FileSignature("image/svg+xml", ".svg");
        if (text.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            return new FileSignature("text/html", ".html");
        if (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            return new FileSignature("application/xml", ".xml");
        if (text.StartsWith("{\\rtf", StringComparison.Ordinal))
            return new FileSignature("application/rtf", ".rtf");
        if (text.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            return new FileSignature("text/calendar", ".ics");
        if (text.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
            return new FileSignature("text/vcard", ".vcf");
        return new FileSignature("text/plain", ".txt");
    }
}
