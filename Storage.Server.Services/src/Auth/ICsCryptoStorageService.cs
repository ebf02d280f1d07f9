namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Стандартный сервис шифрования(только для ВЧ или при использовании inmemory})
    /// </summary>
    public interface ICsCryptoStorageService
    {
        /// <summary>
        /// Шифрует строку
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        string Encrypt(string value);

        /// <summary>
        /// Расшифровывает строку
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        string Decrypt(string value);

        /// <summary>
        /// Шифрует cookie для локальной сети
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="userid"></param>
        /// <param name="forwarded"></param>
        /// <returns></returns>
        string EncryptCookie(int tenant, System.Guid userid, string forwarded);

        /// <summary>
        /// Расшифровывает cookie для локальной сети
        /// </summary>
        /// <param name="cookie"></param>
        /// <returns></returns>
        DecryptCookieResponse DecryptCookie(string cookie);
    }
}
