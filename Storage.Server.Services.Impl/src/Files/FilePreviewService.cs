/*
 * Turns a stored file into a small preview image stream. CreateFilePreview checks the stream and
 * picks a renderer by substrings of the MIME type. It returns null for anything unsupported, and
 * also on any error, which is logged. Images are scaled by SkiaSharp into a 140×140 box as JPEG,
 * and videos are copied to a temp file so FFmpeg can grab one frame. PDFs have their first page
 * rendered to PNG. Office and text documents are first converted to PDF by a document server,
 * which downloads the file through a one-use link, and are then rendered like PDFs.
 */
using FFMpegCore;
using FFMpegCore.Pipes;
using PDFtoImage;
using SkiaSharp;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Security.Authentication;

namespace Storage.Server.Services.Impl.Files
{
    public partial class FilePreviewService : IFilePreviewService
    {
        #region Fields

        private readonly IConvertFileService _convertFileService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IDocumentService _documentService;
        private readonly IJwtManager _jwtManager;
        private readonly ILogger _logger;

        private const long _lightFileSizeThresholdBytes = 1024 * 1024;
        /// <summary>
        /// Preview width in pixels; images are fitted within width and height, and video frames are
        /// scaled to this width.
        /// </summary>
        private readonly int _width = 140;
        /// <summary>
        /// Preview height in pixels; it is also the rendered height of PDF pages.
        /// </summary>
        private readonly int _height = 140;
        /// <summary>
        /// Offset from the start of a video at which the single preview frame is taken.
        /// </summary>
        private readonly TimeSpan _captureTime = TimeSpan.FromSeconds(1);

        #endregion

        #region Constructors

        public FilePreviewService(IConvertFileService convertFileService, ILinkItemRepository linkItemRepository, IMessageSettingsService messageSettingsService,
            IDocumentService documentService, IJwtManager jwtManager, 
            ILoggerFactory loggerFactory)
        {
            _convertFileService = convertFileService;
            _linkItemRepository = linkItemRepository;
            _messageSettingsService = messageSettingsService;
            _documentService = documentService;
            _jwtManager = jwtManager;
            _logger = loggerFactory.CreateLogger<FilePreviewService>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns a new stream positioned at 0, or null. The caller keeps ownership of
        /// originalStream.
        /// </summary>
        public Stream CreateFilePreview(Stream originalStream, FileEntity fileInfo)
        {
            // A null argument, or a stream that cannot be read or sought, gives null before any
            // temp path is touched.
            if (originalStream == null || fileInfo == null || !originalStream.CanRead || !originalStream.CanSeek)
            {
                return null;
            }

            // A temp path is computed for every type, and the finally block deletes whatever
            // exists there; of the renderers, only the video one writes to it.
            var filePath = GetTempFilePath(fileInfo.Name);

            try
            {
                // Checks run in this order and match substrings. Example: image/png goes to the
                // image renderer, application/pdf to PDF, and an Office MIME type containing
                // document or excel goes to conversion. A null MimeType throws here and is caught
                // below.
                if (fileInfo.MimeType.Contains("image"))
                {
                    return CreateImagePreview(originalStream, filePath);
                }

                if (fileInfo.MimeType.Contains("video"))
                {
                    return CreateVideoPreview(originalStream, fileInfo, filePath).Result;
                }

                if (fileInfo.MimeType.Contains("pdf"))
                {
                    return CreatePdfPreview(originalStream, filePath);
                }
                    
                if (fileInfo.MimeType.Contains("document") 
                    || fileInfo.MimeType.Contains("text")
                    || fileInfo.MimeType.Contains("rtf")
                    || fileInfo.MimeType.Contains("excel"))
                {
                    return CreateTextDocumentPreview(originalStream, fileInfo, filePath).Result;
                }

                return null;
            }
            catch (Exception exception)
            {
                // Any failure in a renderer, including the document-server round trip, ends as a
                // logged message and a null result rather than an exception to the caller.
                _logger.LogError($"Generating file {fileInfo.Id} preview was stopping due to error: {exception.Message}");

                return null;
            }
            finally
            {
                // Runs on every exit path, including early returns and errors.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a path in the StorageTemp folder under the system temp directory. Only the last
        /// segment of name is kept, and the resolved path must lie inside that folder, or else a
        /// 32-digit hex GUID name is used. Example: docs/report.pdf gives StorageTemp/report.pdf,
        /// while an empty name, a name ending in a separator, or .. falls back to a GUID.
        /// </summary>
        private static string GetTempFilePath(string name)
        {
            var tempDirectory = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "StorageTemp"));
            var fileName = Path.GetFileName(name);
            var filePath = string.IsNullOrEmpty(fileName) ? null : Path.GetFullPath(Path.Combine(tempDirectory, fileName));

            // Appending the separator before StartsWith stops a sibling such as StorageTempX from
            // passing. A name that resolves to the folder itself, or above it, also fails the
            // check.
            if (filePath == null || !filePath.StartsWith(tempDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                filePath = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N"));
            }

            return filePath;
        }

        /// <summary>
        /// FFmpeg reads the video from a path, so the whole source is copied to the temp file
        /// first. The file stream is closed before FFmpeg opens the file.
        /// </summary>
        private async Task<Stream> CreateVideoPreview(Stream originalStream, FileEntity fileInfo, string filePath)
        {
            var outputStream = new MemoryStream();
            await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await originalStream.CopyToAsync(fileStream);
            }

            if (outputStream == null || !outputStream.CanRead || !outputStream.CanSeek)
            {
                return null;
            }

            // Takes one frame at _captureTime and encodes it as MJPEG in image2 format. It is
            // scaled to _width, with -1 keeping the aspect ratio, and written straight into
            // outputStream. ProcessSynchronously blocks until FFmpeg exits.
            FFMpegArguments
                .FromFileInput(filePath, true)
                .OutputToPipe(new StreamPipeSink(outputStream), options => options
                                .WithStartTime(_captureTime)
                                .WithFrameCount(1)
                                .ForceFormat("image2")
                                .WithVideoCodec("mjpeg")
                                .WithCustomArgument($"-vf scale={_width}:-1"))
                .ProcessSynchronously();

            // Rewinds so the caller reads from the start; every renderer does the same.
            outputStream.Position = 0;
            return outputStream;
        }

        /// <summary>
        /// Fits the image inside _width × _height while keeping its aspect ratio, then encodes it
        /// as JPEG at quality 75.
        /// </summary>
        private Stream CreateImagePreview(Stream originalStream, string filePath)
        {
            var outputStream = new MemoryStream();
            using (var sourceBitmap = SKBitmap.Decode(originalStream))
            {
                // Decode returns null for unreadable data; the throw sends it to
                // CreateFilePreview's catch, which logs it and returns null.
                if (sourceBitmap == null)
                {
                    throw new InvalidOperationException("Не удалось декодировать изображение.");
                }

                var originalWidth = sourceBitmap.Width;
                var originalHeight = sourceBitmap.Height;
                var widthRatio = (float)_width / originalWidth;
                var heightRatio = (float)_height / originalHeight; 

                // The smaller ratio wins so that both sides fit. Example: 1400×700 gives ratios
                // 0.1 and 0.2, so the scale is 0.1 and the result is 140×70. Images smaller than
                // the box are enlarged, so 70×70 becomes 140×140.
                var scale = Math.Min(widthRatio, heightRatio);
                var newWidth = (int)(originalWidth * scale);
                var newHeight = (int)(originalHeight * scale);

                var resizeInfo = new SKImageInfo(newWidth, newHeight);
                var quality = 75;
                using (var resizedBitmap = sourceBitmap.Resize(resizeInfo, new SKSamplingOptions(SKCubicResampler.Mitchell)))
                using (var image = SKImage.FromBitmap(resizedBitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
                {
                    data.SaveTo(outputStream);
                }
            }

            outputStream.Position = 0;
            return outputStream;
        }

        /// <summary>
        /// Renders page 0 only, _height pixels tall with the width following the aspect ratio, as
        /// PNG. It is used directly for PDFs and on the server-converted output of documents.
        /// </summary>
        private Stream CreatePdfPreview(Stream originalStream, string filePath)
        {
            var outputStream = new MemoryStream();
            Conversion.SavePng(outputStream, originalStream, page: 0, options: new RenderOptions
            {
                Height = _height,
                WithAspectRatio = true
            });

            outputStream.Position = 0;
            return outputStream;
        }

        private Stream CreateAudioPreview(Stream originalStream, string filePath)
        {
            var outputStream = new MemoryStream();

            return outputStream;
        }

        /// <summary>
        /// A single-call read link for the file is saved so the document server can fetch it. The
        /// server converts the file to PDF, the first page of the result is rendered, and the link
        /// is deleted.
        /// </summary>
        private async Task<Stream> CreateTextDocumentPreview(Stream originalStream, FileEntity fileInfo, string filePath)
        {
            // The link belongs to the file's owner, allows one call, and expires after one hour.
            var link = _linkItemRepository.Save(new LinkItem()
            {
                AccessType = AccessType.Read,
                EntityId = fileInfo.Id,
                EntityType = EntityTypes.File,
                LifeTime = LinkLifeTimeType.SingleCall,
                UserId = fileInfo.OwnerId,
                Version = fileInfo.Id,
                Uid = Guid.NewGuid().ToString(),
                ExpirationDate = DateTime.UtcNow.AddHours(1)
            });
            
            var outputType = "pdf";
            Stream convertedStream = null;
            // The downloaded stream is disposed after rendering; the preview returned is a
            // separate MemoryStream.
            using (var stream = await RequestToServer(fileInfo, outputType, link.VersionUid).ConfigureAwait(false))
            {
                convertedStream = CreatePdfPreview(stream, filePath);
            }
            
            // Deleted only after the converted file has been downloaded and rendered.
            _linkItemRepository.Delete(link.Id);
            return convertedStream;
        }

        /// <summary>
        /// Asks the document server to convert the file reached through the link URL, then
        /// downloads the converted file whole into memory. The file type comes from the MIME type's
        /// extension with dots trimmed, so .docx becomes docx. Each call sends a fresh GUID as the
        /// key.
        /// </summary>
        private async Task<Stream> RequestToServer(FileEntity fileInfo,
            string outputType, string uid)
        {
            // Both base URLs come from message settings, with built-in defaults when unset.
            var docServerUrl = _messageSettingsService.GetDefault<string>(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);
            var converterUrl = $"{docServerUrl}/ConvertService.ashx";
            var apiUrl = _messageSettingsService.GetDefault<string>(MessageKeys.SiteUrl, MessageKeys.ApiUrlDefault);
            // The document server fetches the source file through this API link, identified by
            // uid.
            var url = $"{apiUrl}/api/v1/Link?uid={uid}";

            var fileType = fileInfo.MimeType.GetExtensionSafe().Trim('.');
            var request = new ConvertFile
            {
                Async = false,
                FileType = fileType,
                Key = Guid.NewGuid().ToString(),
                OutputType = outputType,
                Title = $"preview_{fileInfo.Id}.{outputType}",
                Url = url
            };

            // GetConvertedUri returns the location of the converted file, which is fetched below.
            var converter = _documentService.GetConvertedUri(request);
            
            var result = new byte[] { };
            var clientHandler = new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12|SslProtocols.Tls|SslProtocols.Tls11,
                ClientCertificateOptions = ClientCertificateOption.Manual,
            };
            using (var client = new HttpClient(clientHandler))
            {
                // Both .Result waits block the calling thread until the whole body has been read
                // as bytes.
                result = client
                    .GetAsync(converter).Result
                    .Content.ReadAsByteArrayAsync().Result;
            }

            // Wrapped in a new MemoryStream positioned at 0.
            var previewStream = new MemoryStream(result);

            return previewStream;
        }

        #endregion
    }
}
