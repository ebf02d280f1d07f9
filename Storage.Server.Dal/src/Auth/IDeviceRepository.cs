using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Репозиторий для работы с устройствами
    /// </summary>
    public interface IDeviceRepository
    {
        /// <summary>
        /// Возвращает информацию об устройстве по его Id
        /// </summary>
        /// <param name="id">Id устройства</param>
        /// <returns>Информация об устройстве</returns>
        Device GetById(long id);

        /// <summary>
        /// Возвращает устройство по его UID.
        /// UID не уникален,
        /// нужно UID идентифицирует устройства пользователей,
        /// но мобильный клиент работает в многопользовательском режиме на одном устройстве,
        /// для этого он дублирует запись и подставляет свой User Id,
        /// как следствие одно устройство может быть записано в БД несколько раз
        /// </summary>
        /// <param name="deviceUid">UID устройства</param>
        /// <param name="userId">User Id, если 0 - запись без учета User Id</param>
        /// <returns>Устройство</returns>
        Device GetByUid(string deviceUid, long userId);

        /// <summary>
        /// Получить устройства по его токену без учета пользователя
        /// </summary>
        /// <param name="deviceUid">UID устройства</param>
        Device GetByUid(string deviceUid);

        /// <summary>
        /// Получить список устройств пользователя
        /// </summary>
        /// <param name="userId">User id</param>
        /// <returns>Список устройств пользователя</returns>
        List<Device> GetDevices(long userId);

        /// <summary>
        /// Создать или обновить устройство
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <returns>Id устройства</returns>
        Device Save(Device device);

        /// <summary>
        /// Удалить устройство
        /// </summary>
        /// <param name="id">Id устройства</param>
        bool Delete(long id);

        /// <summary>
        /// Сбросить push-уведомления на устройствах
        /// </summary>
        /// <param name="deviceIds">Список Id устройств</param>
        void ResetPushId(IEnumerable<int> deviceIds);

        /// <summary>
        /// Очистить pushIds для отозванных по FM токенов устройств.
        /// Используется для синхронизации БД, когда API получает 404 от FM.
        /// </summary>
        /// <param name="deviceIds">Список pushId, для которых обнаружено отсутствие токена в FM</param>
        void ClearPushId(IEnumerable<string> deviceIds);

        /// <summary>
        /// Помечает активность у всех устройств пользователей,
        /// кроме тех что пришли в ТA с тем-же UID, но от другого юзера
        /// За это отвечает параметр withoutUserId - в этом случае мы делаем записи неактивными
        /// Также если одни и те же устройства пользователей не приходили с того-же UID, но
        /// приходили с других устройств - то у данных пользователей API так-же помечает эти устройства неактивными
        /// Это нужно чтобы не создавались записи с дублирующимся UID,
        /// при этом можно было вывести список девайсов и в веб-панели добавить им блокировку подключений
        /// </summary>
        /// <param name="device">Данные об устройстве</param>
        void MarkOtherDevicesAsInactive(Device device);

        /// <summary>
        /// Заблокировать устройства
        /// </summary>
        /// <param name="deviceIds">Список Id устройств</param>
        void Block(IEnumerable<long> deviceIds);

        /// <summary>
        /// Деактивировать устройства
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="withoutDeviceId">Id девайса, который требуется исключить из деактивации</param>
        void Deactivate(DeactivateRequest device, long withoutDeviceId);

        /// <summary>
        /// Разблокировать устройства
        /// </summary>
        /// <param name="deviceIds">Список Id устройств</param>
        void UnBlock(IEnumerable<long> deviceIds);

        /// <summary>
        /// Обновление пуш-токена.
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства.</param>
        /// <param name="pushId">Новый пуш-токен для устройства.</param>
        void UpdatePushId(long deviceId, string pushId);
    }
}
