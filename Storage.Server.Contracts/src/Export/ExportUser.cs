using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Export;

/// <summary>
/// Представление пользователя для экспорта.
/// </summary>
public sealed class ExportUser
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Логин
    /// </summary>
    public string Login { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// E-mail
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Фамилия
    /// </summary>
    public string Surname { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string FirstName { get; set; }

    /// <summary>
    /// Отчество
    /// </summary>
    public string MiddleName { get; set; }

    /// <summary>
    /// Адрес
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Телефон
    /// </summary>
    public string PhoneNumber { get; set; }

    /// <summary>
    /// Дополнительный телефон
    /// </summary>
    public string AdditionalNumber { get; set; }

    /// <summary>
    /// Подтвержден
    /// </summary>
    public bool IsConfirmed { get; set; }

    /// <summary>
    /// Дата рождения
    /// </summary>
    public DateTime? BirthDate { get; set; }

    /// <summary>
    /// Гендер
    /// </summary>
    public Gender Gender { get; set; }

    /// <summary>
    /// Дата создания аккаунта
    /// </summary>
    public DateTime DateOfCreate { get; set; }

    /// <summary>
    /// Статус
    /// </summary>
    public UserStatus Status { get; set; }

    /// <summary>
    /// Организация
    /// </summary>
    public ExportCustomer Customer { get; set; }

    /// <summary>
    /// Роли. [0] - основная.
    /// </summary>
    public List<ExportRole> Roles { get; set; }

    /// <summary>
    /// ID из внешней системы
    /// </summary>
    public string ExternalId { get; set; }

    /// <summary>
    /// Аватар в виде base64 строки (без префикса data:image/png;base64,)
    /// </summary>
    public string AvatarBase64 { get; set; }

    /// <summary>
    /// Руководитель.
    /// </summary>
    public ExportManager Manager { get; set; }

    /// <summary>
    /// Логин реального набюдателя (от куда идет иерархия).
    /// </summary>
    public long? ManagerId { get; set; }

    /// <summary>
    /// Должность.
    /// </summary>
    public string Position { get; set; }

    /// <summary>
    /// Номер sip.
    /// </summary>
    public string SipNumber { get; set; }

    /// <summary>
    /// Данные CS2019.
    /// </summary>
    public ExportCustomerCs2019 Cs2019 { get; set; }

    /// <summary>
    /// Создает экземпляр класса <see cref="ExportUser"/>.
    /// </summary>
    public ExportUser()
    {
    }
}
