/*
 * Declares the document operations that the controller layer calls: reading content, checking
 * download and read access, saving and uploading files, versioning, copying, searching, previews,
 * conversion and DLP marking. Most members take the acting User next to the ids they work on.
 * Several members also take a link uid, a LinkItem or an ApiContext, so access through a shared
 * link can be passed along with the user or in place of it. Upload has overloads for form files, a
 * URL, a FileResult and a raw stream, and the URL and stream versions share the same versioning
 * and validation switches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.FileGroups.Entities;
using LinkItem = Storage.Server.Contracts.Entities.LinkItem;
using FileResult = Storage.Server.Services.Files.Entities.FileResult;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Common;
using Storage.Server.Contracts;

namespace Storage.Server.Controllers.Services
{
    public interface ILocalDocumentService
    {
        /// <summary>Получить содержимое документа по ссылке</summary>
        /// <param name="url">Ссылка</param>
        byte[] GetBytes(string url);

        /// <summary>проверить можно ли скачать документ</summary>
        /// <param name="id">идентификатор</param>
        /// <param name="user">пользователь</param>
        /// <param name="fileId">идентификатор версии</param>
        /// <param name="uid">уникальный идентификатор ссылки</param>
        /// <returns>результат</returns>
        bool CheckDownload(long id, User user, long? fileId = null, string uid = null);

        /// <summary>получить общие документы</summary>
        /// <param name="user">пользователь</param>
        /// <param name="entityId">идентификатор</param>
        /// <returns>список общих документов</returns>
        List<object> GetSharedUsers(User user, long entityId);

        /// <summary>
        /// Takes a document id and the acting user, and returns a number rather than a link string.
        /// </summary>
        long GetOldLink(long id, User user);

        /// <summary>Сохранить файл</summary>
        /// <param name="file">Запрос</param>
        /// <param name="fileAccessModifier">Параметр строки file access modifier</param>
        /// <param name="user">Пользователь</param>
        /// <returns>Сохранённые данные о файле</returns>
        FileEntityExt SaveFile(IFormFile file, FileAccessModifier fileAccessModifier, User user);

        /// <summary>Сохранить файл</summary>
        /// <param name="stream">Входной поток</param>
        /// <param name="fileInfo">Параметр строки file information</param>
        /// <param name="user">Пользователь</param>
        /// <param name="applyFileGroupValidation">Параметр строки apply file group validation</param>
        /// <returns>Сохранённые данные о файле</returns>
        FileEntityExt SaveFileEntityExt(Stream stream, FileEntity fileInfo, User user, bool applyFileGroupValidation = false);

        /// <summary>
        /// Takes only the request and no User.
        /// </summary>
        string ValidateFileNameEarly(ValidateFileNameRequest request);

        /// <summary>
        /// Checks a batch of file names against one target directory in a single call, instead of
        /// one call per file.
        /// </summary>
        List<string> GetForbiddenUploadExtensions(User user, long directoryId, IEnumerable<string> fileNames);

        /// <summary>
        /// Takes only the user and no document id, so its result covers that user as a whole.
        /// </summary>
        AccessRightResponse GetShares(User user);
        
        /// <summary>
        /// Here the target type is a plain string rather than an enum, uid passes a link
        /// identifier, and the result is a number.
        /// </summary>
        long Convert(long id, string type, User user, string uid);

        /// <summary>Скачать по ссылке</summary>
        /// <param name="link">Ссылка для скачивания</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <param name="user">Пользователь</param>
        /// <param name="download">Признак скачивания</param>
        /// <param name="apiContext">Контекст выполнения запроса</param>
        /// <returns>Поток документа</returns>
        FileStreamResultLocal DownloadByLink(LinkItem link, CancellationToken cancellationToken, User user = null, 
            bool download = false, Contracts.Models.ApiContext apiContext = null);

        /// <summary>
        /// This overload takes a request and returns a list, while the overload that takes an id
        /// returns a single model.
        /// </summary>
        List<DocumentDataModel> Get(DocumentRequestModel request, User user);

        string GetPath(long id, User user);

        /// <summary>
        /// Finds the path from a file id and a directory id, where the other overload takes one
        /// document id.
        /// </summary>
        string GetPath(long fileId, long dirId, User user);

        DocumentDataModel Get(long id, User user);

        /// <summary>
        /// Here field defaults to SearchField.None, but ILocalDocumentsService.Search defaults to
        /// SearchField.All, so leaving out the argument does not give the same field in the two
        /// interfaces.
        /// </summary>
        IEnumerable<DocumentDataModel> Search(string text, User user, long? directoryId = null, SearchField field = SearchField.None);

        /// <summary>
        /// doNotCheckRights defaults to false, so a caller has to pass true on purpose to set it.
        /// </summary>
        bool Read(long id, User user, bool doNotCheckRights = false);

        /// <summary>
        /// Takes no User parameter, unlike most members.
        /// </summary>
        List<DocumentDataModel> Copy(DocumentCopyRequest request);

        /// <summary>
        /// status is a plain int, not an enum.
        /// </summary>
        bool Favorite(long id, int status, User user);

        IActionResult Download(DocumentDownloadRequest request);

        /// <summary>
        /// The only member here that returns a Task.
        /// </summary>
        Task<List<FilePreviewResponse>> GetFilePreviews(DocumentsPreviewRequest request, User user);

        /// <summary>
        /// enableRangeProcessing and download both default to false, so a plain call asks for
        /// neither.
        /// </summary>
        IActionResult DownloadOffline(long id, User user, bool enableRangeProcessing = false, 
            bool download = false, string uid = null, Contracts.Models.ApiContext context = null);

        List<DocumentDataModel> Upload(IFormFileCollection files, User user, DocumentUploadInfo docHeaderInfo);

        /// <summary>
        /// By default a new version is generated (generateNewVersion is true), keepVersion and
        /// skipFileGroupValidation are false, and expectedCurrentFileId is null.
        /// </summary>
        List<DocumentDataModel> Upload(string url, long id, User user, Device device, bool generateNewVersion = true, 
            bool keepVersion = false, 
            bool skipFileGroupValidation = false, LinkItem accessLink = null, long? expectedCurrentFileId = null,
            Contracts.Models.ApiContext context = null);

        /// <summary>
        /// Has the same switches and defaults as the URL overload, but reads the content from a
        /// Stream.
        /// </summary>
        List<DocumentDataModel> UploadContent(Stream content, long id, User user, Device device,
            bool generateNewVersion = true, bool keepVersion = false, 
            bool skipFileGroupValidation = false, LinkItem accessLink = null,
            long? expectedCurrentFileId = null,
            Contracts.Models.ApiContext context = null);

        void SaveVersionChanges(string url, long documentId, long versionFileId, User user);

        List<DocumentDataModel> Upload(IFormFile file, User user, DocumentUploadInfo docHeaderInfo);

        List<DocumentDataModel> Upload(FileResult file, User user, DocumentUploadInfo docHeaderInfo,
            Contracts.Models.ApiContext context = null);

        List<DocumentDataModel> Create(CreateDocumentRequest request, User user, 
            Contracts.Models.ApiContext context = null);
        /// <summary>
        /// Takes the same DocumentUploadInfo as the form upload overloads plus a size, and returns
        /// a number.
        /// </summary>
        long ValidateUpload(User user, DocumentUploadInfo docHeaderInfo, long size);

        /// <summary>Разрешает правило конфликтов при загрузке в одну особую отдельную директорию</summary>
        CopyRules ResolveUploadConflictRule(long directoryId, User user, LinkItem accessByLink,
            CopyRules requestedRule);

        /// <summary>
        /// Takes a whole collection of built DocumentDataModel objects with one DlpScanActions
        /// value, and user may be left out.
        /// </summary>
        void ApplyDlpFlags(IEnumerable<DocumentDataModel> documents, DlpScanActions action, User user = null);
    }
}
