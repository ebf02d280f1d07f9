using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Models.Links;
using Storage.Server.Services;
using Storage.Server.Services.Projects.Entities;
using System.Collections.Generic;
using System.Threading;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for serving shared links: files, project attachments, email attachments and
    /// messenger shares. Most members take the LinkItem that was already resolved for the request.
    /// </summary>
    public interface ILocalLinkService
    {
        /// <summary>получить файл задачи</summary>
        /// <param name="link">ссылка</param>
        /// <param name="user">пользователь</param>
        /// <param name="download">признак скачивания</param>
        /// <returns>поток данных</returns>
        FileStreamResultLocal GetProjectAttachmentStream(LinkItem link, User user, bool download);

        /// <summary>получить вложение задачи</summary>
        /// <param name="link">ссылка</param>
        /// <param name="user">пользователь</param>
        /// <returns>вложение</returns>
        ProjectAttachment GetProjectAttachment(LinkItem link, User user);

        /// <summary>генерирование ссылки</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">текущий пользователь</param>
        /// <returns>модель</returns>
        LinkDataModel GenerateLink(GenerateLinkRequest request, User currentUser);

        /// <summary>получить данные о ссылке из БД без проверок</summary>
        /// <param name="context">http  контекст</param>
        /// <param name="request">запрос</param>
        /// <param name="link">ссылка</param>
        /// <param name="user">пользователь</param>
        /// <returns>данные о ссылке</returns>
        ContentResult GetAuthRedirectAndAddCookies(HttpContext context, GetLinkRequest request, LinkItem link, User user);

        /// <summary>получить поток данных файла</summary>
        /// <param name="link">ссылка</param>
        /// <param name="cancellationToken">токен отмены операции</param>
        /// <param name="download">признак скачивания</param>
        /// <returns>данные по ссылке</returns>
        FileStreamResultLocal GetFileStreamResult(LinkItem link, CancellationToken cancellationToken, 
            bool download = false);

        /// <summary>получить вложение из почты</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">пользователь</param>
        /// <param name="link">ссылка</param>
        FileStreamResultLocal GetEmailAttachmentFileResult(GetLinkRequest request, 
            ref User currentUser, LinkItem link);

        /// <summary>получить файл по ссылке</summary>
        /// <param name="context">контекст запроса</param>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">пользователь</param>
        /// <param name="link">ссылка</param>
        /// <returns>файл</returns>
        FileStreamResultLocal GetDocumentFileStreamResult(HttpContext context, GetLinkRequest request, User currentUser, 
            LinkItem link);

        /// <summary>подготовить сущность (файл или директория) для отправки в мессенджере</summary>
        ShareEntityRequest ShareEntity(HttpContext context, User userInDatabase, User currentUser, LinkItem link);

        /// <summary>подготовить сущность (проект) для отправки в мессенджере</summary>
        ProjectModel ShareProject(HttpContext context, User userInDatabase, User currentUser, LinkItem link);

        /// <summary>получить ответ для  конкретного типа сдсылке</summary>
        /// <param name="request">запрос</param>
        /// <param name="link">ссылка</param>
        /// <param name="currentUser">пользователь</param>
        /// <param name="clientIp">IP-адрес</param>
        /// <returns>возвращает данные для клиента</returns>
        object GetInfoResponseByLinkEntityType(GetLinkInfoRequest request, LinkItem link, User currentUser, string clientIp = null);

        /// <summary>проверить время жизни ссылки и удалить её при неоходимости</summary>
        /// <param name="context">http  контекст</param>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">пользователь</param>
        /// <param name="link">ссылка</param>
        void CheckLinkLifetime(HttpContext context, GetLinkRequest request, User currentUser,
            LinkItem link);

        /// <summary>получить список ссылок по идентификаторам</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">пользователь</param>
        /// <returns>список ссылок</returns>
        List<LinkItem> GetLinksByIds(GetLinksListRequest request, User currentUser);

        /// <summary>проверить права доступа к ссылке</summary>
        /// <param name="uid">уникальный идентификатор</param>
        /// <param name="currentUser">текущий пользователь</param>
        /// <param name="link">ссылка</param>
        void CheckLinkRightsByType(string uid, User currentUser, LinkItem link);

        /// <summary>изменить ссылку</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">текущий пользователь</param>
        /// <returns>ссылка</returns>
        LinkItem EditLink(EditLinkRequest request, User currentUser);
    }
}
