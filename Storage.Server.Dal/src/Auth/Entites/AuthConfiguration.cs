namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Конфигурация авторизации
    /// </summary>
    public sealed class AuthConfiguration
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Тип конфигурации авторизации
        /// </summary>
        public AuthConfigurationType Type { get; set; }

        /// <summary>
        /// Json
        /// </summary>
        public string Json { get; set; } = string.Empty;

        /// <summary>
        /// Pfx сертификат
        /// </summary>
        public byte[]? Pfx { get; set; }

        /// <summary>
        /// Пароль от Pfx
        /// </summary>
        public string? PfxPassword { get; set; }

        /// <summary>
        /// Действующая конфиграция
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Время создания
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
