namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Статус проксирования пользователя на сервер федерации.
    /// </summary>
    public enum FederationProxyStatus : short
    {
        /// <summary>
        /// Локальный пользователь или работа внутри Home-сервера — проксирование не применяется.
        /// </summary>
        Local = 0,
        /// <summary>
        /// Нужна авторизация.
        /// </summary>
        NeedsAuthorization = 1,
        /// <summary>
        /// Готов к проксированию.
        /// </summary>
        Ready = 2,
    }
}
