using Newtonsoft.Json;

namespace Storage.Server.Services.Web
{
    /// <summary>
    /// Инфа сервера
    /// </summary>
    public sealed class WebHostInfo
    {
        /// <summary>
        /// Путь
        /// </summary>
        [JsonProperty("path")]
        public string Path
        {
            // Path on the host, sent under "path".
            get;
            set;
        }

        /// <summary>
        /// Хост
        /// </summary>		
        [JsonProperty("host")]
        public string Host
        {
            // Host name or address, sent under "host".
            get;
            set;
        }

        /// <summary>
        /// Пароль
        /// </summary>
        [JsonProperty("password")]
        public string Password
        {
            // Stored and serialized as plain text under "password".
            get;
            set;
        }

        /// <summary>
        /// Логин
        /// </summary>
		[JsonProperty("login")]
        public string Login
        {
            // Login paired with Password for this host.
            get;
            set;
        }
    }
}
