using System.IO;

namespace Storage.Server.Services.FilePreview
{
    /// <summary>
    /// The preview comes back as a Stream, so reading and disposing it falls to the caller.
    /// </summary>
    public interface IFilePreviewService
    {
        /// <summary>
        /// Создает новое уменьшенное изображение из исходного файла
        /// </summary>
        Stream CreateFilePreview(FilePreviewServiceRequest request);
    }
}
