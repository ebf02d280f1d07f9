/*
 * Converts a DOCX stream to an HTML string, with an overload that also takes a title.
 */
using System.IO;

namespace Storage.Server.Services.Documents.Converters
{
    public interface IDocxToHtmlConverter
    {
        string Convert(Stream stream, string title);
        string Convert(Stream stream);
    }
}
