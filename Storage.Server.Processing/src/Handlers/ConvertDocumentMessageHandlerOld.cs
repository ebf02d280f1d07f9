/*
 * Converts a stored document to another format by running an external process on a generated
 * script, then stores the output as a new file linked to the user task. Handle wraps Process with
 * task status changes: the task is saved as in progress first, then as OnDone or Fail. Process
 * loads the file and its short document info, copies the stream into the temp folder under a
 * GUID-prefixed name, and writes a script that opens that copy and saves it as the requested type.
 * It then runs the process and checks stderr. If the expected output file exists, it is saved
 * through the file service and the temp files are removed.
 */
using Microsoft.Extensions.Logging;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Files;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Processing.Handlers
{
    [MessageRealization("ConvertDocument", "Создает конвертированный документ по ConvertDocumentMessage угу")]
    public sealed class ConvertDocumentMessageHandlerOld: IMessageHandler<ConvertDocumentMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly ITaskRepository _taskRepository;
        private readonly ILogger _logger;
        /// <summary>
        /// Temp directory that holds the script, the input copy and the output. All three share one
        /// GUID key per call, so concurrent conversions never reuse a name.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Executable started for every conversion. It is read from the "process" setting, with
        /// "docbuilder.exe" as the default.
        /// </summary>
        private readonly string _process;

        public ConvertDocumentMessageHandlerOld(
            ISettings settings,
            IFileService fileService,
            IDocumentRepository documentRepository,
            ITaskRepository taskRepository,
            ILogger<ConvertDocumentMessageHandlerOld> logger
            )
        {
            _settings = settings;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _taskRepository = taskRepository;
            _logger = logger;
            var dir = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "dir", TempFileHelpers.GetTempDir());
            _process = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "process", "docbuilder.exe");
            _folder = TempFileHelpers.GetTempDir();
        }

        /// <summary>
        /// InProccess is only set on the object here; Process persists it as its first step. Any
        /// exception marks the task Fail, saves it, logs it and is rethrown to the caller.
        /// </summary>
        public void Handle(ConvertDocumentMessage message)
        {
            var task = message.Task;
            task.Status = UserTaskStatus.InProccess;
            try
            {
                Process(message);
                task.Status = UserTaskStatus.OnDone;
                _taskRepository.Save(task);
            }
            catch (Exception e)
            {
                task.Status = UserTaskStatus.Fail;
                _taskRepository.Save(task);
                _logger.LogError(e.Message, e);
                throw;
            }
        }

        private void Process(ConvertDocumentMessage message)
        {
            _taskRepository.Save(message.Task);
            _logger.LogInformation($"Start convert document:{message.DocumentId}");
            var doc = _fileService.GetByDocumentId(message.DocumentId);
            var info = _documentRepository.GetShort(new System.Collections.Generic.List<long> { message.DocumentId })
                .FirstOrDefault();

            // Every path built below derives from this key, e.g. "{key}.docbuilder" for the script
            // and "{key}_Report.docx" for the input copy.
            var key = Guid.NewGuid();
            var script = Path.Combine(_folder, $"{key}.docbuilder");

            var ext = doc.File.MimeType.GetExtension();
            var docName = Path.Combine(_folder, $"{key}_{SafeFileName(doc.File.Name)}");
            // The extension comes from the stored mime type, not from the name. If GetExtension
            // gives ".docx" for a file named "Report", the copy becomes "{key}_Report.docx"; a
            // name already ending in ".docx" is left as is.
            if (!docName.EndsWith(ext ?? string.Empty)) docName += ext;
            try
            {
                // Type is spliced into the script and into the output file name, so only letters
                // and digits pass: "pdf" is accepted and "../x" throws. A null Type skips the
                // check, and an empty string also matches.
                if (message.Type != null && !Regex.IsMatch(message.Type, "^[A-Za-z0-9]*$"))
                    throw new InvalidDataException($"Wrong convert type:{message.Type}");

                // Both the stream and the document info are required. If either is missing,
                // control skips this block and reaches the "Doc or stream no found" throw below.
                if (doc?.Stream != null && info != null)
                {
                    
                    var mimeType = info.MimeType;

                    // A stream of zero or one byte is rejected before anything is written to disk.
                    if (doc?.Stream.Length <= 1)
                        throw new InvalidDataException($"Doc to short:{message.DocumentId}; Length:{doc?.Stream.Length}");
                    _logger.LogInformation($"Doc found:{message.DocumentId}; Length:{doc?.Stream.Length}");

                    // The stale file is deleted first, so FileMode.Append below starts a fresh
                    // file rather than extending an old one.
                    if (File.Exists(docName)) File.Delete(docName);
                    // The source stream is disposed only after conversion and saving finish inside
                    // this block.
                    using (doc?.Stream)
                    {
                        using (var fileStream = new FileStream(docName, FileMode.Append))
                        {
                            doc?.Stream.CopyTo(fileStream);
                            fileStream.Flush(true);
                            fileStream.Close();
                        }
                        
                        var docInfo = new FileInfo(docName);
                        Thread.Sleep(300);
                        _logger.LogInformation($"convert document stream:{message.DocumentId}; Exists:{docInfo.Exists};{docInfo.Name};");
                        var sb = new StringBuilder(256);
                        // With ext ".docx" and Type "pdf", "{key}_Report.docx" becomes
                        // "{key}_Report.pdf", the path the process is told to write and the one
                        // checked afterwards.
                        var outputDocBuilderName = docInfo.Name.Replace(ext, "." + message.Type);
                        var result = Path.Combine(_folder, outputDocBuilderName);
                        var type = message.Type;
                        // The jpeg/jpg and png cases differ only in their thumbnail options
                        // string. Both save through the "image" format into a .zip and switch type
                        // and mimeType to zip. The default case passes Type straight through as
                        // the target format and keeps the document's mime type.
                        switch (message.Type)
                        {
                            case "jpeg":
                            case "jpg":
                                var options =
                                    "<m_oThumbnail><format>3</format><aspect>1</aspect><first>false</first><width>1000</width><height>1000</height></m_oThumbnail>";
                                outputDocBuilderName = docInfo.Name.Replace(ext, ".zip");
                                mimeType = "application/zip";
                                result = Path.Combine(_folder, outputDocBuilderName);
                                sb.AppendLine("builder.OpenFile(\"" + docName + "\");");
                                sb.AppendLine("builder.SaveFile(\"image\",\"" + result + "\", \"" +
                                              options + "\")");
                                sb.AppendLine("builder.CloseFile();");
                                type = "zip";
                                break;
                            case "png":
                                var options2 =
                                    "<m_oThumbnail><format>4</format><aspect>1</aspect><first>false</first><width>1000</width><height>1000</height></m_oThumbnail>";
                                outputDocBuilderName = docInfo.Name.Replace(ext, ".zip");
                                mimeType = "application/zip";
                                result = Path.Combine(_folder, outputDocBuilderName);
                                sb.AppendLine("builder.OpenFile(\"" + docName + "\");");
                                sb.AppendLine("builder.SaveFile(\"image\",\"" + result + "\", \"" +
                                              options2 + "\")");
                                sb.AppendLine("builder.CloseFile();");
                                type = "zip";
                                break;
                        default:
                            sb.AppendLine("builder.OpenFile(\"" + docName + "\");");
                            sb.AppendLine("builder.SaveFile(\"" + message.Type + "\", \"" + result + "\")");
                            sb.AppendLine("builder.CloseFile();");
                            break;
                        }

                        _logger.LogInformation($"Convert Body: {sb}");
                        
                        // The script is written as UTF-8 and its path is the only argument passed
                        // to the process.
                        File.WriteAllText(script, sb.ToString(), Encoding.UTF8);

                        // docbuilder runs the script file named as its argument. Only stderr is
                        // redirected, and it is read to the end before waiting for exit; the first
                        // non-empty line counts as a failure.
                        using (var process = System.Diagnostics.Process.Start(new ProcessStartInfo
                        {
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            FileName = _process,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Arguments = script,
                            RedirectStandardError = true
                        }))
                        {
                            var errText = process?.StandardError?.ReadToEnd();
                            process?.WaitForExit();
                            if (errText != null)
                            {
                                var err = new StringReader(errText).ReadLine();
                                if (!string.IsNullOrWhiteSpace(err))
                                    throw new InvalidOperationException(err);
                            }
                        }

                        // The output file's existence is the success test. If it is absent, an
                        // InvalidDataException carrying the document and file ids is thrown.
                        if (File.Exists(result))
                        {
                            
                            _logger.LogInformation($"converted document:{message.DocumentId}");
                            
                            using (var fileStream = new FileStream(result, FileMode.Open, FileAccess.Read))
                            {
                                // Access modifier and owner come from the source file and the
                                // task. The name appends the final type, so "Report.docx"
                                // converted to png is stored as "Report.docx.zip". The size is the
                                // output file's length.
                                var file = new FileEntity {AccessModifier = (int)doc.File.AccessModifier,
                                    Name = doc.File.Name + "." + type,
                                    MimeType = mimeType,
                                    Description = "Converted from " + doc.File.Name,
                                    Size = fileStream.Length,
                                    OwnerId = message.Task.UserId 
                                };

                                // The output stream stays open during Save. The returned Id is
                                // used both for the task link and for the pdf case below.
                                var r = _fileService.Save(new SaveFileServiceRequest { SkipSaveLocalStorage = true, Item = file, Stream = fileStream , User = null });
                                _taskRepository.AddLink(new TaskLinked { FileId = r.Id, TaskId = message.Task.Id, UserId = message.Task.UserId});
                                // Only a pdf conversion is recorded back on the document, as its
                                // OfflineFileId.
                                if (message.Type == "pdf")
                                {
                                    info.OfflineFileId = r.Id;
                                    _documentRepository.Save(new List<DocumentInfo> { info },false);
                                }
                            }
                            // The output file is deleted after its stream is closed. The script
                            // and input copy are deleted here too, and the finally block's check
                            // then finds no script.
                            File.Delete(result);
                            if (File.Exists(script))
                            {
                                File.Delete(script);
                                File.Delete(docName);
                            }
                        } else
                        {
                            throw new InvalidDataException($"file does not converted:{info?.Id}, {message.DocumentId}, fileId:{doc?.ExternalId}, folderId:{doc?.ExternalFolderId}");
                        }
                        // Leaves the method after success, so the "not found" throw below runs
                        // only when the stream or the info was missing.
                        return;
                    }
                }
                throw new InvalidDataException($"Doc or stream no found:{info?.Id}, {message.DocumentId}, fileId:{doc?.ExternalId}, folderId:{doc?.ExternalFolderId}");
            }
            catch (Exception error)
            {
                // The exception is logged and rethrown unchanged; Handle then saves the task as
                // Fail.
                _logger.LogError(error.Message, error);
                throw;
            }
            finally
            {
                // Cleanup is keyed on the script file: the input copy is deleted only together
                // with it.
                if (File.Exists(script))
                {
                    File.Delete(script);
                    File.Delete(docName);
                }
            }
        }

        /// <summary>
        /// Replaces every invalid file name character, plus quote, backslash, CR and LF, with '_',
        /// because the path ends up inside quoted script strings: "a\"b.docx" becomes "a_b.docx".
        /// Null or empty names are returned unchanged.
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '"', '\\', '\r', '\n' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
