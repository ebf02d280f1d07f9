using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Documents;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Contacts;
using User = Storage.Server.Contracts.Models.User;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// MVC-facing document operations. Each member returns an action result. When currentUser is
    /// null, the implementation must work out the user itself.
    /// </summary>
    public interface ILocalDocumentsService
    {
        /// <summary>получить список</summary>
        /// <param name="request">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Get([FromBody] DocumentRequestModel request, User currentUser = null);

        /// <summary>получить путь до документа</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetPath(long id, User currentUser = null);

        /// <summary>Получить правильный путь до документа</summary>
        /// <param name="dirId">Параметр строки</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetDocPath(long dirId, long fileId, User currentUser = null);

        /// <summary>получить</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Get(long id, User currentUser = null);

        /// <summary>получить старую ссылку</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult OldLink(long id, User currentUser = null);

        /// <summary>получить версии</summary>
        /// <param name="id">Файл ID</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="offset">Параметр строки</param>
        /// <param name="count">Количество</param>
        /// <returns>результат</returns>
        IActionResult GetVersions(long id, long? fileId = null, int? offset = null, int? count = null);

        /// <summary>Получить историю изменений документа</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="offset">Параметр строки</param>
        /// <param name="count">Количество</param>
        /// <returns>результат</returns>
        IActionResult GetEditorHistory(long id, int offset = 0, int count = 100);

        /// <summary>Получить данные о  файле из истории изменения</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="versionId">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetEditorHistoryData(long id, long versionId);

        /// <summary>
        /// Returns, from the request, the extensions that are forbidden for upload.
        /// </summary>
        IActionResult ForbiddenExtensions([FromBody] ForbiddenUploadExtensionsRequest request,
            User currentUser = null);

        /// <summary>
        /// Restores an earlier version of a document.
        /// </summary>
        IActionResult RestoreVersion([FromBody] RestoreDocumentVersionRequest request);

        /// <summary>Поиск документов</summary>
        /// <param name="text">Текст</param>
        /// <param name="directoryId">Параметр строки</param>
        /// <param name="field">Поле</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Search(string text, long? directoryId = null, SearchField field = SearchField.All, User currentUser = null);

        /// <summary>Прочитать документ</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Read(long id, User currentUser = null);

        /// <summary>массовый Дать доступ к документам</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult ShareBulk([FromBody] MassOperationRequest[] request, User currentUser = null);

        /// <summary>Сохранить до персонального облака с помощью редактора</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult SaveAction([FromBody] DocumentServerActionRequest request, User currentUser = null);

        /// <summary>Дать доступ к документам</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Share([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>checks files for DLP policy match</summary>
        /// <param name="request">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult CheckFileNeedScan([FromBody] FileDlpScanRequest request, User currentUser = null);

        /// <summary>checks files for DLP policy match</summary>
        /// <param name="request">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult CheckBatchNeedScan([FromBody] BatchDlpScanRequest request, User currentUser = null);

        /// <summary>Отменить доступ к документам</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult UnShareBulk([FromBody] MassOperationRequest[] request, User currentUser = null);

        /// <summary>
        /// Withdraws access to a single document; this is the single-item form of UnShareBulk.
        /// </summary>
        IActionResult UnShare([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>Получить общие документы</summary>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetShares(User currentUser = null);

        /// <summary>Удалить</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Delete(long id, User currentUser = null);

        /// <summary>Удалить</summary>
        /// <param name="request">Параметр запроса</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Delete([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>удаление версий документа</summary>
        /// <param name="request">запрос</param>
        /// <returns>Результат</returns>
        IActionResult DeleteVersions([FromBody] DocumentDeleteVersionModel request);

        /// <summary>получить информацию об общем доступе к документу</summary>
        /// <param name="id">идентификатор</param>
        /// <param name="currentUser">пользователь</param>
        /// <returns>результат</returns>
        IActionResult GetShared(long id, User currentUser = null);

        /// <summary>Восстановление документа</summary>
        /// <param name="request">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Restore([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>Создание документа</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Create([FromBody] Services.CreateDocumentRequest request, User currentUser = null);

        /// <summary>перенос документа</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Move([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>конфликты</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        IActionResult Conflict([FromBody] MassOperationRequest request, User currentUser = null);

        /// <summary>Проверка существования папки с заданным именем</summary>
        /// <param name="name">имя папки</param>
        /// <param name="directoryId">идентификатор папки</param>
        /// <param name="currentUser">пользователь</param>
        IActionResult IsExists(string name, long directoryId, User currentUser = null);

        /// <summary>получение идентификатора документа по имени и папке</summary>
        /// <param name="name">Имя документа</param>
        /// <param name="directoryId">идентификатор папки</param>
        /// <param name="currentUser">Параметр строки</param>
        IActionResult GetIdByName(string name, long directoryId, User currentUser = null);

        /// <summary>
        /// Returns the size of the document with the given id.
        /// </summary>
        IActionResult GetSizeByDocumentId(long documentId, User currentUser = null);

        /// <summary>переименование</summary>
        /// <param name="id">идентификатор</param>
        /// <param name="name">имя</param>
        /// <param name="currentUser">Параметр строки</param>
        IActionResult Rename(long id, string name, User currentUser = null);

        /// <summary>Копирование</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="directoryId">Параметр строки</param>
        /// <param name="name">Имя</param>
        /// <param name="fileId">Файл идентификатор</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Copy(long id, long? directoryId = null, string name = null, long? fileId = null, User currentUser = null);

        /// <summary>Сохранить по ссылке</summary>
        /// <param name="url">URL</param>
        /// <param name="id">Параметр строки</param>
        /// <param name="directoryId">Параметр строки</param>
        /// <param name="name">Имя</param>
        /// <param name="fileId">Файл идентификатор</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult SaveAsUrl(string url, long id, long? directoryId = null, string name = null, long? fileId = null, User currentUser = null);

        /// <summary>Копирование документа</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>Результат копирования</returns>
        IActionResult Copy([FromBody] DocumentCopyRequestModel request, User currentUser = null);

        /// <summary>Добавить в избранное</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="status">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Favorite(long id, int status, User currentUser = null);

        /// <summary>генерировать ссылку</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="type">тип</param>
        /// <param name="lifeTime">Параметр строки</param>
        /// <param name="accessType">тип доступа</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.File,
            Contracts.Entities.LinkLifeTimeType lifeTime = Contracts.Entities.LinkLifeTimeType.Day,
            AccessType accessType = AccessType.Read, User currentUser = null);

        /// <summary>
        /// Generates a label for a document from the request.
        /// </summary>
        IActionResult GenerateLabel([FromBody] GenerateDocumentLabelRequest request,
            User currentUser = null);

        /// <summary>
        /// Generates a web label from the request.
        /// </summary>
        IActionResult GenerateWebLabel([FromBody] GenerateWebLabelRequest request,
            User currentUser = null);

        /// <summary>
        /// Resolves the web link from the label with the given id.
        /// </summary>
        IActionResult GetWebFromLabel(long id, User currentUser = null);

        /// <summary>
        /// Extracts the archive with the given id into the destination directory.
        /// </summary>
        IActionResult Unarchive(long id, long destDirId, User currentUser = null);

        /// <summary>Head проверка скачивания</summary>
        /// <param name="id">Файл ID</param>
        /// <param name="download">флаг скачивания файла или открытия для редактирования</param>
        /// <param name="offline">офлайн флаг</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="uid">Уникальный ID</param>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns>результат</returns>
        IActionResult HeadDownload(long id, bool download = true, bool offline = false, long? fileId = null,
            string uid = null, User currentUser = null);

        /// <summary>Head проверка скачивания</summary>
        /// <param name="id">Файл ID</param>
        /// <param name="download">флаг скачивания файла или открытия для редактирования</param>
        /// <param name="offline">офлайн флаг</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="uid">Уникальный ID</param>
        /// <param name="preview">просмотр файла</param>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns>результат</returns>
        IActionResult Download(long id, bool download = true, bool offline = false, long? fileId = null,
            string uid = null, bool preview = false, User currentUser = null);

        /// <summary>Скачать документ/ы</summary>
        /// <param name="request">request</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        Task<IActionResult> GetFilePreviews([FromBody] DocumentsPreviewRequest request, User currentUser = null);

        /// <summary>Сменить тип документа</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="type">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult ChangeType(long id, DocumentType type, User currentUser = null);

        /// <summary>Сменить версию</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult ChangeVersion(long id, long fileId, User currentUser = null);

        /// <summary>конвертировать</summary>
        /// <param name="id">Параметр строки</param>
        /// <param name="type">тип</param>
        /// <param name="uid">Уникальный ID</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Convert(long id, string type = "pdf", string uid = null, User currentUser = null);

        /// <summary>get conversion formats</summary>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetConversionFormats(User currentUser = null);

        /// <summary>Получить фрагмент файла</summary>
        /// <param name="fileSession">идентификатор стэка файлов</param>
        /// <param name="uid">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult GetPartialSize([FromQuery] string fileSession, [FromQuery] string uid = null, User currentUser = null);

        /// <summary>Загрузить фрагмент файла</summary>
        /// <param name="data">фрагмент файла</param>
        /// <param name="uid">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult UploadPartial([FromForm] IFormFile data, [FromForm] string uid = null, User currentUser = null);

        /// <summary>Загрузить файл</summary>
        /// <param name="request">Запрос</param>
        /// <param name="uid">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Upload([FromForm] FileUploadRequest request, [FromForm] string uid = null, User currentUser = null);

        /// <summary>загрузить по ccылке</summary>
        /// <param name="url">Параметр строки</param>
        /// <param name="id">Параметр строки</param>
        /// <param name="linkUid">Параметр строки</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult UploadByUrl(string url, long? id = null, [FromQuery(Name = "uid")] string linkUid = null, User currentUser = null);

        /// <summary>Добавить права для редактирования документа</summary>
        /// <param name="id">Файл ID</param>
        /// <param name="uid">Уникальный ID</param>
        /// <param name="fileId">Параметр строки</param>
        /// <param name="editorType">Тип редактора</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult EditRights(long? id = null, string uid = null, long? fileId = null,
            EditorType editorType = EditorType.Desktop, User currentUser = null);

        /// <summary>
        /// Checks that the caller may use the link described in the request.
        /// </summary>
        IActionResult ValidateAccess([FromBody] ValidateLinkRequest request, User currentUser = null);

        /// <summary>Сохранить ссылку</summary>
        /// <param name="request">Запрос</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult Reference([FromBody] FileReferenceRequest request, User currentUser = null);

        /// <summary>
        /// Callback sent once an upload has completed.
        /// </summary>
        IActionResult UploadCallback([FromBody] FileUploadCallbackRequest request, User currentUser = null);

        /// <summary>получить историю версий</summary>
        /// <param name="id">Файл ID</param>
        /// <param name="count">Количество</param>
        /// <param name="offset">смещение</param>
        /// <param name="currentUser">Параметр строки</param>
        /// <returns>результат</returns>
        IActionResult History(long id, int count, int offset, User currentUser = null);

        /// <summary>
        /// Returns the path of the document.
        /// </summary>
        IActionResult GetDocumentPath(long id, User currentUser = null);

        /// <summary>
        /// Runs recognition on a document.
        /// </summary>
        IActionResult Recognition([FromBody] RecognitionDocumentRequest request, User currentUser = null);
    }
}
