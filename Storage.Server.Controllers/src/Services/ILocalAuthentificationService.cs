using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using User = Storage.Server.Contracts.Models.User;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for the cookie, bearer-header and device-uid checks that sign a request in. The
    /// members that take an out AuthenticateResult return true only when that result should be
    /// used, so callers try them in turn until one of them succeeds.
    /// </summary>
    public interface ILocalAuthentificationService
    {
        /// <summary>удаление куки</summary>
        /// <param name="request">запрос</param>
        /// <param name="response">ответ</param>
        void DeleteAllCookie(HttpRequest request, HttpResponse response);

        /// <summary>Выполняет выход из хранилища, сбрасывая авторизационные данные</summary>
        /// <param name="authToken">Токен авторизации для сброса</param>
        void Logout(string authToken);

        /// <summary>получить количество тикетов на сервере</summary>
        long GetTicketCount();

        /// <summary>очистка кэша</summary>
        void ClearCache();

        /// <summary>получить результат ошибки</summary>
        /// <param name="invalidAuthorizationHeader">Параметр строки</param>
        AuthenticateResult GetFailResult(string invalidAuthorizationHeader);

        /// <summary>проверка на доступ по модулю</summary>
        /// <param name="userId">идентификатор пользователя</param>
        /// <param name="httpRequest">запрос</param>
        /// <returns>true/false</returns>
        bool CanAccessByModule(long userId, HttpRequest httpRequest);

        /// <summary>аутентификация по куке</summary>
        /// <param name="httpRequest">запроса</param>
        /// <param name="ip">входящий ip адрес клиента</param>
        /// <param name="authenticateResult">результат аутентификации</param>
        /// <param name="response">ответ сервера</param>
        /// <param name="scheme">схема</param>
        /// <returns>true - прошло успешно\false - ошибка</returns>
        bool AuthenticateByCookie(HttpRequest httpRequest, string ip, out AuthenticateResult authenticateResult,
            HttpResponse response, AuthenticationScheme scheme);

        /// <summary>Получает пользователя по токену доступа</summary>
        /// <param name="accessToken">Токен доступа для пользователя</param>
        /// <returns>Пользователь</returns>
        User GetUser(AccessToken accessToken);

        /// <summary>получить базовую аутентификацию</summary>
        /// <param name="token">Параметр строки</param>
        /// <param name="deviceUid">Параметр строки</param>
        AuthTokenEntity GetBasicAuth(string token, string deviceUid);

        /// <summary>проверить на device uid</summary>
        /// <param name="httpRequest">запроса</param>
        /// <param name="response">ответ сервера</param>
        /// <returns>UID</returns>
        string CheckDevice(HttpRequest httpRequest, HttpResponse response);

        /// <summary>проверить на привязку uid utc</summary>
        /// <param name="uid">идентификатор</param>
        /// <param name="response">ответ сервера</param>
        void AddDeviceUid(string uid, HttpResponse response);

        /// <summary>аутентификация по авторизационному  Bearer токену</summary>
        /// <param name="httpRequest">http request</param>
        /// <param name="token">Параметр строки</param>
        /// <param name="authenticateResult">результат аутентификации</param>
        /// <param name="ip">ip адрес</param>
        /// <param name="scheme">схема</param>
        /// <returns>результат</returns>
        bool AuthenticateByBearerHeader(HttpRequest httpRequest, string token, out AuthenticateResult authenticateResult, string ip, 
            AuthenticationScheme scheme);

        /// <summary>автотоматически шифрует Bearer и аутентифицирует её</summary>
        /// <param name="authToken">токен</param>
        /// <param name="authenticateResult">результат аутентификации</param>
        /// <param name="httpRequest">запрос</param>
        /// <param name="ip">ip адрес клиента</param>
        /// <param name="response">ответ</param>
        /// <param name="scheme">схема</param>
        /// <returns>результат</returns>
        bool AuthByEncryptCookie(out AuthenticateResult authenticateResult, string authToken, HttpRequest httpRequest, string ip,
            HttpResponse response, AuthenticationScheme scheme);

        /// <summary>получить результат аутентификации</summary>
        /// <param name="token">токен</param>
        /// <param name="userIdentity">идентификатор пользователя</param>
        /// <param name="scheme">схема</param>
        /// <returns>результат</returns>
        AuthenticateResult GetAuthenticateResult(string token, UserIdentity userIdentity, AuthenticationScheme scheme);

        /// <summary>получить результат аутентификации</summary>
        /// <param name="context">http контекст</param>
        /// <param name="ip">ip адрес</param>
        /// <param name="uid">Уид</param>
        /// <param name="scheme">схема</param>
        /// <returns>результат аутентификации</returns>
        AuthenticateResult GetAuthenticateResult(HttpContext context, string ip, string uid, AuthenticationScheme scheme);
    }
}
