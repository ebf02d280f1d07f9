/*
 * Extracts plain text from a stored document and hands it to the search index. Handle only wraps
 * Process, logging and rethrowing any failure. Process reads the document's short record and
 * returns early if it is missing, out of the size range or already in the per-instance cache.
 * Otherwise it copies the file stream to a GUID-named temp file and writes a docbuilder script
 * that saves that file as txt. It runs the external process, reads the text file back and passes
 * the collapsed text to the search service. The script and the copied input are removed in a
 * finally block, and the text file is removed after indexing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Contacts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Registered under the message name "IndexingDocument"; the type name only tells it apart from
    /// other handlers.
    /// </summary>
    [MessageRealization("IndexingDocument", "Индексирует документ")]
    public sealed class IndexingDocumentMessageHandlerOld: IMessageHandler<IndexingDocumentMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly ISearchDocumentService _documentService;
        private readonly ILogger _logger;
        private readonly string _folder;
        private readonly string _process;
        /// <summary>
        /// In-memory cache of file ids already handled, kept for 3600 seconds, so repeated messages
        /// for the same file within an hour are skipped; it is per handler instance and not shared.
        /// </summary>
        private readonly ICache<string, string> _cache;

        public IndexingDocumentMessageHandlerOld(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            ISearchDocumentService documentService,
            ILogger<IndexingDocumentMessageHandlerOld> logger)
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _documentService = documentService;
            _logger = logger;
            // The executable comes from the "process" setting, with "docbuilder.exe" passed as the
            // default value.
            _process = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "process", "docbuilder.exe");
            // Every run shares this temp folder, so the script, input and output names are made
            // unique with GUIDs and ticks.
            _folder = TempFileHelpers.GetTempDir();
            _cache = new Cache<string, string>(60*60);
        }

        public void Handle(IndexingDocumentMessage message)
        {
            try
            {
                Process(message);
            }
            catch (Exception error)
            {
                _logger.LogError(error.Message, error);
                // Process has already logged the error with the document id, so a failure is
                // logged twice before the bus sees it.
                throw;
            }
        }

        /// <summary>
        /// Documents under 3 bytes or over 100 MB (104857600 bytes) are skipped without error.
        /// </summary>
        private void Process(IndexingDocumentMessage message)
        {
            var maxSize = 104857600; // 100mb
            _logger.LogInformation($"Start indexing processing:{message.DocumentId}");
            // The script gets its own GUID, separate from the one in the copied input file's name.
            var script = Path.Combine(_folder, $"{Guid.NewGuid()}.docbuilder");

            // The finally block deletes this file only when the script exists, and the script is
            // written only after this name is set, so the empty value never reaches File.Delete.
            var exportedName = string.Empty;
            try
            {

                var info = _documentRepository.GetShort(new System.Collections.Generic.List<long> { message.DocumentId })
                    .FirstOrDefault();

                // The size comes from the short record, so out-of-range documents are skipped
                // before their stream is fetched; for example, a size of 2 logs and returns.
                if (info == null || info.Size < 3 || info.Size > maxSize)
                {
                    _logger.LogInformation("Size to low or doc not found");
                    return;
                }

                // The cache key is the file id, not the document id, so two documents pointing at
                // the same file share one entry.
                var key = info.FileId.ToString();
                if (_cache.IsExists(key))
                {
                    _logger.LogInformation($"File already indexed {info.FileId};{info.Name}");
                    return;
                }

                var file = _fileService.GetByDocumentId(message.DocumentId);
                using (file?.Stream)
                if (file?.Stream != null)
                {
                    // The extension is derived from the MIME type. If it comes back null or empty,
                    // "Wrong file format" is logged and no cache entry is made, so the file can be
                    // tried again.
                    var ext = file.File.MimeType.GetExtension();
                    

                        if (!string.IsNullOrEmpty(ext))
                        {
                            if (CanIndexing(ext))
                            {
                                // The name is built only from a GUID and the extension, so no part
                                // of the user's file name goes into the script line.
                                exportedName = Path.Combine(_folder, $"{Guid.NewGuid()}{ext}");

                                // FileMode.Append would add to an existing file, so a file with
                                // the same name is removed first.
                                if (File.Exists(exportedName))
                                    File.Delete(exportedName);

                                using (file?.Stream)
                                {
                                    using (var fileStream = new FileStream(exportedName, FileMode.Append))
                                    {
                                        file?.Stream.CopyTo(fileStream);
                                        fileStream.Position = 0;
                                        fileStream.Flush(true);
                                        fileStream.Close();
                                    }

                                    var sb = new StringBuilder(256);
                                    // UTC ticks are added to the text output name so that reruns
                                    // do not hit an old file.
                                    var fileFileName = $"{exportedName}_{DateTime.UtcNow.Ticks}.txt";
                                    // The empty second argument is passed to OpenFile as the open
                                    // options.
                                    sb.AppendLine("builder.OpenFile(\"" + exportedName + "\", \"\");");
                                    sb.AppendLine("builder.SaveFile(\"txt\", \"" + fileFileName + "\");");
                                    sb.AppendLine("builder.CloseFile();");

                                    File.WriteAllText(script, sb.ToString(), Encoding.UTF8);

                                    // Standard error is not redirected, so docbuilder's messages
                                    // are never read; whether conversion worked is judged only by
                                    // the text file appearing.
                                    var startInfo = new ProcessStartInfo
                                    {
                                        CreateNoWindow = false,
                                        UseShellExecute = false,
                                        FileName = _process,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        Arguments = script,
                                        
                                    };

                                    _logger.LogInformation($"Try convert file {info.Name};{info.Id};{sb};{info.FileId}");
                                    using (var docbuilder = System.Diagnostics.Process.Start(startInfo))
                                    {
                                        // Waits at most 5 minutes; the process is killed if it
                                        // runs longer.
                                        if (!docbuilder.WaitForExit(1000 * 60 * 5)) // 5minutes
                                            docbuilder.Kill();
                                    }

                                    // The text file may appear after the process ends, so polling
                                    // goes on for up to 10 more seconds.
                                    for (var i = 0; !File.Exists(fileFileName) && i < 10; i++)
                                    {
                                        Thread.Sleep(1000);
                                    }

                                    _logger.LogInformation($"Try indexing file {info.Name};{info.Id}");
                                    if (File.Exists(fileFileName))
                                    {
                                        // The whole text file is read into memory; it comes from a
                                        // source of at most 100 MB.
                                        var text = File.ReadAllText(fileFileName);
                                        // Every run of whitespace, newlines included, becomes one
                                        // space before indexing.
                                        text = Regex.Replace(text, @"\s+", " ");
                                        _logger.LogInformation(info.Name + " indexing text " +
                                                               Dal.ConstsRepositories.GetSubstring(text, 60));
                                        // The short document record and the collapsed text are
                                        // passed together, so the index entry is tied to that
                                        // record.
                                        _documentService.Indexing(info, text);
                                        // The text file is deleted only after indexing returns; if
                                        // Indexing throws, the file stays in the temp folder.
                                        File.Delete(fileFileName);
                                    }
                                        
                                }
                            }
                            // The key is cached even when the extension cannot be indexed or no
                            // text came out, so these files are not retried within the hour.
                            _cache[key] = key;
                            _logger.LogInformation($"End indexing file {info.Name};{info.Id}");
                        }
                        else
                        {
                            _logger.LogInformation("Wrong file format");
                        }
                }
            }
            catch (Exception error)
            {
                // The document id is put in the message so the failing document can be found in
                // the log.
                _logger.LogError($"Error indexing:{message.DocumentId};{error.Message}", error);
                throw;
            }
            finally
            {
                // The script's existence stands for "the input was copied", because the script is
                // written after the copy.
                if (File.Exists(script))
                {
                    File.Delete(script);
                    File.Delete(exportedName);
                }
            }
        }

        /// <summary>
        /// Only office and plain-text extensions that docbuilder can turn into text; matching is
        /// case-sensitive and needs the leading dot.
        /// </summary>
        private static bool CanIndexing(string extension)
        {
            var result = false;
            // Anything not listed returns false. For example, ".pdf" or ".DOCX" gets no text and
            // is still cached for the hour by the caller.
            switch (extension)
            {
                case ".txt":
                case ".rtf":
                case ".csv":
                case ".docx":
                case ".doc":
                case ".odt":
                case ".xls":
                case ".xlsx":
                case ".ods":
                case ".ppt":
                case ".pptx":
                case ".odp":
                    result = true;
                    break;
            }

            return result;
        }
    }
}
