namespace Storage.Server.Contracts.FileStorages;

/// <summary>
/// Настройки сервиса, с которым будет происходить работа с файлами.
/// </summary>
public class S3SettingsBase:IS3Settings
{
    /// <summary>
    /// Для инициализации экземпляра модели для для сервера.
    /// </summary>
    public S3SettingsBase()
    {
    }

    /// <summary>
    /// Ключ
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Пароль
    /// </summary>
    public string Secret { get; set; }

    /// <summary>
    /// Системное имя 
    /// </summary>
    public string SystemName { get; set; }

    /// <summary>
    /// Бакет-директория для общих файлов внутри 
    /// </summary>
    public string Bucket { get; set; }

    /// <summary>
    /// Host
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// клонирование
    /// </summary>
    /// <returns></returns>
    public S3SettingsBase Clone()
    {
        // This is a shallow copy of the five settings, and the fields are strings, so the clone
        // can be changed without affecting the source.
        return new S3SettingsBase
        {
            Key = Key,
            Secret = Secret,
            SystemName = SystemName,
            Bucket = Bucket,
            Url = Url
        };
    }
}
