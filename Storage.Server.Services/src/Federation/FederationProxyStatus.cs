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
        /// <summary>
        /// Сервер не федеративный (свой или без адреса): то же, что Local (FederationApiGateway).
        /// </summary>
        NotFederated = Local,
        /// <summary>
        /// Проксировать на сервер федерации: то же, что Ready (FederationApiGateway).
        /// </summary>
        Proxy = Ready,
    }
}
