using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Конфигурация файлового хранилища
/// </summary>
public sealed class StorageConfiguration
{
    /// <summary>
    /// Идентификатор конфигурации
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование конфигурации
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Статус синхронизации
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// Тип конфигурации файлового хранилища
    /// </summary>
    public StorageConfigurationType Type { get; set; }

    /// <summary>
    /// Строка настроек.
    /// </summary>
    public string Json { get; init; } = string.Empty;

    /// <summary>
    /// Является ли конфигурация конфигурацией по умолчанию
    /// </summary>
    public bool IsDefault { get; init; }

    /// <summary>
    /// Включено ли хранилище.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Идентификатор задачи миграции файлов в данном хранилище.
    /// </summary>
    public long? MigrationTaskId { get; set; }

    /// <summary>
    /// Идентификатор пользователя, которому принадлежит хранилище.
    /// </summary>
    public long OwnerId { get; set; }
}
