namespace Storage.Server.Contracts.FileStorages;

/// <summary>
/// Тип хранилища ApiFs
/// </summary>
public sealed class ApiFsSettings
{
    /// <summary>
    /// Адрес
    /// </summary>
    public string Host { get; set; }
}
