namespace Storage.Server.Services.Encryption;

/// <summary>
/// Политика шифрования с включенным подключением к HSM.
/// </summary>
public interface IStorageEncryptionPolicy
{
    /// <summary>
    /// Получить политику шифрования Hsm-конвейера
    /// </summary>
    /// <param name="storageId">Ключ для кого создан шифрованный контент (null - локальный сервер)</param>
    EncryptOptions? CreateEncryptOptions(long? storageId);

    /// <summary>
    /// Получить метаданные шифрования файла
    /// </summary>
    EncryptionMetadata GetFileEncryptionMetadata(long? storageId, string jsonMetadata);

    /// <summary>
    /// Returns the updated JSON; the input string is not changed in place.
    /// </summary>
    string UpdateFileEncryptionMetadata(string jsonMetadata, EncryptionMetadata metadata);
}
