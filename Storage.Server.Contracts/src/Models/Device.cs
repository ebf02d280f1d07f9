using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Устройство пользователя
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Совместимость")]
public sealed class Device
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Статус
    /// </summary>
    public DeviceStatus Status { get; set; }

    /// <summary>
    /// Тип Устройства
    /// </summary>
    public DeviceType Type { get; set; }

    /// <summary>
    /// Идентификатор устройства для синхронизации
    /// </summary>
    public string? DeviceUid { get; set; }

    /// <summary>
    /// Токен для Unified Push для android
    /// или  Токен для Apple Push Notification Service для ios/macOs
    /// Вначале может быть prefix '{prefix}$'
    /// </summary>
    public string? DevicePushToken { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Версия клиентского ПО
    /// </summary>
    public string? ClientVersion { get; set; }

    /// <summary>
    /// Модель устройства
    /// </summary>
    public string? DeviceModel { get; set; }

    /// <summary>
    /// Версия ОС
    /// </summary>
    public string? OsVersion { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    ///  Пароль устройства (хэш)
    /// </summary>
    public string? PasswordHash { get; set; }

    /// <summary>
    /// Токен для PushNotification для Voip. ios
    /// Вначале может быть prefix '{prefix}$'
    /// </summary>
    public string? VoipId { get; set; }
}
