namespace Storage.Server.Controllers.Services
{
    using Bsa.Msa.RabbitMq.Core.Models;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Http;
    using Storage.Server.Common.Extensions;
    using Storage.Server.Contracts.Chat.V2.Contacts;
    using Storage.Server.Controllers.Common;

    /// <summary>
    /// Локальная аутентификация
    /// </summary>
    public interface ILocalAuthentificationService
    {
        /// <summary>
        /// Выход пользователя.
        /// </summary>
        /// <param name="authToken">Auth token текущей сессии.</param>
        void Logout(string authToken);

        /// <summary>
        /// Количество auth-билетов.
        /// </summary>
        long GetTicketCount();

        /// <summary>
        /// Очистка локального кэша.
        /// </summary>
        void ClearCache();

        /// <summary>
        /// Fail результат локальной аутентификации.
        /// </summary>
        /// <param name="invalidAuthorizationHeader">Сообщение.</param>
        AuthenticateResult GetFailResult(string invalidAuthorizationHeader);
        
        /// <summary>
        /// Проверка доступа пользователя к модулю.
        /// </summary>
        bool CanAccessByModule(long userId, HttpRequest httpRequest);

        /// <summary>
        /// Аутентификация по зашифрованной куке
        /// </summary>
        /// <param name="httpRequest">httpRequest</param>
        /// <param name="ip">ip адрес отправителя</param>
        /// <param name="authenticateResult">Результат аутентификации</param>
        /// <param name="response">фанемный ответ</param>
        /// <param name="scheme">Схема</param>
        /// <returns>Результат выполнения</returns>
        bool AuthenticateByCookie(HttpRequest httpRequest, string ip, out AuthenticateResult authenticateResult, HttpResponse response, AuthenticationScheme scheme);
       
        /// <summary>
        /// Аутентификация по зашифрованной куке
        /// </summary>
        /// <param name="authenticateResult">Результат аутентификации</param>
        /// <param name="authToken">Токен АП</param>
        /// <param name="httpRequest">Httprequest</param>
        /// <param name="ip">ip</param>
        /// <param name="response">Ответ</param>
        /// <param name="scheme">Схема</param>
        /// <returns>Результат выполнения</returns>
        bool AuthByEncryptCookie(out AuthenticateResult authenticateResult, string authToken, HttpRequest httpRequest, string ip, HttpResponse response, AuthenticationScheme scheme);

        /// <summary>
        /// Получение пользователя по токену АП, вычисление ранга roleType
        /// </summary>
        /// <param name="accessToken">АП</param>
        /// <returns>Инф-ия о пользователе</returns>
        Storage.Server.Contracts.Models.User GetUser(Storage.Server.Contracts.Models.AccessToken accessToken);

        /// <summary>
        /// Получить токен авторизации по логину и паролю
        /// </summary>
        /// <param name="token">логин и пароль</param>
        /// <param name="deviceUid">идентификатор девайса</param>
        /// <returns>Авторизационный токен</returns>
        AuthTokenEntity GetBasicAuth(string token, string deviceUid);

        /// <summary>
        /// Проверка устройства
        /// </summary>
        /// <param name="httpRequest">Запрос</param>
        /// <param name="response">Ответ</param>
        /// <returns>DeviceUid</returns>
        string CheckDevice(HttpRequest httpRequest, HttpResponse response);
        
        /// <summary>
        /// Добавлеие устройства
        /// </summary>
        /// <param name="uid">Id устройства</param>
        /// <param name="response">http ответ</param>
        void AddDeviceUid(string uid, HttpResponse response);

        /// <summary>
        /// Аутентификация
        /// </summary>
        /// <param name="httpRequest">Запрос к сервису</param>
        /// <param name="token">Токен АП</param>
        /// <param name="authenticateResult">Результат аутентификации</param>
        /// <param name="ip">Ip запроса</param>
        /// <param name="scheme">Схема</param>
        /// <returns>результат аутентификации</returns>
        bool AuthenticateByBearerHeader(HttpRequest httpRequest, string token, out AuthenticateResult authenticateResult, string ip, AuthenticationScheme scheme);

        /// <summary>
        /// Получение результата аутентификации по токену АП
        /// </summary>
        /// <param name="token">token aka token АП</param>
        /// <param name="userIdentity">идентификатор пользователя на сервере</param>
        /// <param name="scheme">Схема аутентификации</param>
        /// <returns>AuthenticateResult с авторизованным пользователем в HttpContext</returns>
        AuthenticateResult GetAuthenticateResult(string token, UserIdentity userIdentity, AuthenticationScheme scheme);

        /// <summary>
        /// Получение результата по httpcontecx
        /// </summary>
        /// <param name="context">Данные http запроса</param>
        /// <param name="ip">ip для подтверждения</param>
        /// <param name="uid">uid устройства</param>
        /// <param name="scheme">Схема аутентификации</param>
        /// <returns>AuthenticateResult с авторизованным пользователем в HttpContext</returns>
        AuthenticateResult GetAuthenticateResult(HttpContext context, string ip, string uid, AuthenticationScheme scheme);
    }
}
