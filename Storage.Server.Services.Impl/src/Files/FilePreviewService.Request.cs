using System.IO;
using Storage.Server.Services.FilePreview;

namespace Storage.Server.Services.Impl.Files
{
    /// <summary>
    /// The request form of the preview service, which the 009 preview handlers call: the same preview as
    /// <see cref="CreateFilePreview(Stream, Storage.Server.Dal.Files.Entities.FileEntity)"/>.
    /// </summary>
    public partial class FilePreviewService : Storage.Server.Services.FilePreview.IFilePreviewService
    {
        public Stream CreateFilePreview(FilePreviewServiceRequest request)
        {
            return request == null ? null : CreateFilePreview(request.OriginalStream, request.FileInfo);
        }
    }
}
