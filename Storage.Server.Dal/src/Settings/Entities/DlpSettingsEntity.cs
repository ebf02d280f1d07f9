using System;

namespace Storage.Server.Dal.Settings.Entities;

/// <summary>
/// Настройки DLP арендатора
/// </summary>
public sealed class DlpSettingsEntity
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Признак активности записи
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Признак включения проверки
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Хост сервиса
    /// </summary>
    public string Host { get; set; }

    /// <summary>
    /// Порт сервиса
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Наименование сервиса
    /// </summary>
    public string ServiceName { get; set; }

    /// <summary>
    /// Сервис REQMOD
    /// </summary>
    public string ReqmodService { get; set; }

    /// <summary>
    /// Сервис RESPMOD
    /// </summary>
    public string RespmodService { get; set; }

    /// <summary>
    /// Проверяемые действия
    /// </summary>
    public int ScanActions { get; set; }

    /// <summary>
    /// Дополнительные параметры в JSON
    /// </summary>
    public string OptionsJson { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Дата изменения (UTC)
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Id пользователя, изменившего настройки
    /// </summary>
    public long? UpdatedBy { get; set; }
}
