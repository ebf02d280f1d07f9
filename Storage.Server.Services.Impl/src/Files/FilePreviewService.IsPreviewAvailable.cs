using Microsoft.AspNetCore.StaticFiles;

namespace Storage.Server.Services.Impl.Files
{
    public partial class FilePreviewService
    {
        private static readonly FileExtensionContentTypeProvider ContentTypeProvider = new();

        /// <summary>
        /// Whether a preview can be made for a file: the kinds CreateFilePreview handles (image, video, pdf,
        /// text documents, rtf, spreadsheets). With no mime type, the one its name's extension gives is used.
        /// </summary>
        public static bool IsPreviewAvailable(string mimeType, string fileName)
        {
            if (string.IsNullOrWhiteSpace(mimeType) && !string.IsNullOrWhiteSpace(fileName))
            {
                ContentTypeProvider.TryGetContentType(fileName, out mimeType);
            }

            if (string.IsNullOrWhiteSpace(mimeType))
            {
                return false;
            }

            return mimeType.Contains("image")
                   || mimeType.Contains("video")
                   || mimeType.Contains("pdf")
                   || mimeType.Contains("document")
                   || mimeType.Contains("text")
                   || mimeType.Contains("rtf")
                   || mimeType.Contains("excel");
        }
    }
}
