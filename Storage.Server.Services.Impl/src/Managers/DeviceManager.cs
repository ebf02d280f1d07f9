/*
 * Manages user devices for login and push registration by looking them up or creating them through
 * the device repository, and refusing blocked ones. The login overload creates a device from the
 * credentials, rejects it if blocked, activates it through ActivateDevice, then syncs its push id.
 * The repository is the only state the methods share; no device data is kept between calls.
 */
using System.Security.Authentication;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.Managers;

/// <summary>
/// Операции над устройствами пользователей системы
/// </summary>
public sealed class DeviceManager : IDeviceManager
{
    private readonly IDeviceRepository _deviceRepository;

    /// <summary>
    /// Конструктор сервиса устройств
    /// </summary>
    /// <param name="deviceRepository">Репозиторий устройств</param>
    public DeviceManager(IDeviceRepository deviceRepository)
    {
        _deviceRepository = deviceRepository;
    }


    /// <summary>
    /// Метод выполняет действия системы по активации устройства
    /// </summary>
    /// <param name="device">Устройство</param>
    public void ActivateDevice(DeactivateRequest device)
    {
        // A null request throws before the repository is touched.
        ArgumentNullException.ThrowIfNull(device);
        // Deactivate always runs first; the unblock and the switch to Active happen only when the
        // request's status is Inactive after that call.
        _deviceRepository.Deactivate(device, device.Id);
        if (device.Status != DeviceStatus.Inactive) return;
        var deviceIds = new[] { device.Id };
        _deviceRepository.UnBlock(deviceIds);

        // Only the request object's status is changed here; the repository is not given this value
        // by this method.
        device.Status = DeviceStatus.Active;
    }

    /// <summary>
    /// Найденное устройство или новое
    /// </summary>
    /// <param name="deviceId">устройство</param>
    /// <returns>Устройство</returns>
    public Device? GetOrAddDevice(string deviceId)
    {
        // Null, empty or whitespace ids return null without a repository call.
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        var device = _deviceRepository.GetByUid(deviceId);

        if (device == null)
        {
            // A device with this uid that does not exist yet is created as an Active Pc with
            // UserId -1 and empty text fields, and saved before being returned.
            device = new Device
            {
                DeviceUid   = deviceId,
                Description = string.Empty,
                Status      = DeviceStatus.Active,
                UserId      = -1,
                DevicePushToken   = string.Empty,
                VoipId      = string.Empty,
                Type        = DeviceType.Pc,
                ClientVersion = string.Empty,
                DeviceModel = string.Empty,
                OsVersion   = string.Empty
            };
            _deviceRepository.Save(device);
        }

        return device;
    }

    /// <summary>
    /// Получение девайса пользователя, либо его создание если он не был найден ранее по параметрам запроса на получение токена
    /// </summary>
    /// <param name="credentials">Модель входящих параметров запроса на получение токена</param>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <returns>Возвращает девайс созданный или найденный по параметрам credentials </returns>
    /// <exception cref="AuthenticationException"></exception>
    public Device? GetOrAddDevice(ILoginCredentials credentials, long userId)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // A missing ApplicationType becomes an empty string, so both GetAppType and DeviceModel
        // get a non-null value.
        var applicationType = credentials.ApplicationType ?? string.Empty;
        if (string.IsNullOrWhiteSpace(credentials.DeviceId)) return null;
        // The lookup uses both the uid and the user id.
        var device = _deviceRepository.GetByUid(credentials.DeviceId, userId);

        if (device == null)
        {
            // A new device takes its fields from the credentials and starts as Active. Because of
            // that, the blocked check below only rejects devices already stored as Blocked.
            device = new Device
            {
                DeviceUid         = credentials.DeviceId,
                Description       = credentials.DeviceDescription,
                Status            = DeviceStatus.Active,
                UserId            = userId,
                DevicePushToken   = credentials.PushId,
                VoipId            = credentials.VoipId,
                Type              = applicationType.GetAppType(),
                ClientVersion     = credentials.ApplicationVersion,
                DeviceModel       = applicationType,
                OsVersion         = credentials.OsVersion ?? string.Empty
            };
            _deviceRepository.Save(device);
        }

        // The check comes after the lookup or save, so a blocked device throws
        // AuthenticationException and is never activated or updated.
        if (device.Status == DeviceStatus.Blocked)
            throw new AuthenticationException($"Устройство заблокировано." +
                                              $" Отказано в доступе!(Device is locked)");
        ActivateDevice(device.GetDeactivateRequest());

        // The push id is written only when the credentials carry one and it differs ordinally. For
        // example, a device created from PushId "a" already stores "a", so no update is made.
        if (!string.IsNullOrEmpty(credentials.PushId)
            && !string.Equals(device.DevicePushToken, credentials.PushId, StringComparison.Ordinal))
            _deviceRepository.UpdatePushId(device.Id, credentials.PushId);
        return device;
    }

    /// <summary>
    /// Метод обновления идентификатора push сервера(firebase)
    /// </summary>
    /// <param name="user">Модель пользователя</param>
    /// <param name="deviceId">Id устройства</param>
    /// <param name="pushId">Идентификатор push</param>
    public void UpdatePushId(User user, string deviceId, string pushId)
    {
        ArgumentNullException.ThrowIfNull(user);
        var device = _deviceRepository.GetByUid(deviceId, user.Id);
        // A missing device, or one with an empty uid, throws ArgumentNullException with the device
        // and user ids in the message.
        if(string.IsNullOrEmpty(device?.DeviceUid))
            throw new ArgumentNullException($"Девайс {deviceId} не обнаружен у пользователя {user.Id}");
        _deviceRepository.UpdatePushId(device.Id, pushId);
    }
}
