namespace Storage.Server.Contracts.Payments
{
    /// <summary>
    /// Токен приложения 1С
    /// </summary>
    public sealed class R7Token
    {
        /// <summary>
        /// Both tokens are kept as strings, and no expiry is carried with them.
        /// </summary>
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Данные для аутентификации в приложении 1С
    /// </summary>
    public sealed class R7UserAuth
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
