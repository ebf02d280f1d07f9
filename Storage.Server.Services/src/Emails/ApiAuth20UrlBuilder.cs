using System;

namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Формирует SSO-ссылку на вход в ROOM с поставщиком аутентификации ApiAuth20
    /// по идентификатору и секрету клиентского приложения.
    /// </summary>
    public static class ApiAuth20UrlBuilder
    {
        /// <summary>
        /// Базовый путь входа в ROOM с указанием идентификатора клиентского приложения ApiAuth20.
        /// </summary>
        private const string SsoLoginPath = "/api/v1/sso/login?authServerClientId=";

        /// <summary>
        /// Формирует ссылку: базовый адрес portal, путь входа в ROOM и идентификатор клиента ApiAuth20.
        /// Секрет в ссылку не попадает.
        /// Если идентификатор или секрет не заданы, возвращает базовый адрес как есть.
        /// </summary>
        /// <param name="host">Базовый адрес portal.</param>
        /// <param name="clientId">Идентификатор клиентского приложения.</param>
        /// <param name="secret">Секрет клиентского приложения.</param>
        /// <returns>Полная SSO-ссылка для входа в ROOM или исходный адрес.</returns>
        public static string Build(string host, string clientId, string secret)
        {
            if (string.IsNullOrWhiteSpace(clientId)
                || string.IsNullOrWhiteSpace(secret))
            {
                //параметры ApiAuth20 не полные - оставляем адрес как есть
                return host;
            }

            //portal из настроек пользователя хранится без завершающего слеша
            string baseHost = host?.TrimEnd('/') ?? string.Empty;

            //SSO-вход: путь входа + идентификатор клиентского приложения в query
            return baseHost
                + SsoLoginPath
                + Uri.EscapeDataString(clientId);
        }
    }
}
