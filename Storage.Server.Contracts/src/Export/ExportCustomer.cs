using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Export;

/// <summary>
/// Представление органзации для экспорта.
/// </summary>
public sealed class ExportCustomer
{
    /// <summary>
    /// Идентификатор.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Статус.
    /// </summary>
    public CustomerStatus Status { get; set; }

    /// <summary>
    /// Имя организации.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Компания.
    /// </summary>
    public string Company { get; set; }

    /// <summary>
    /// Идентификатор родительской организации.
    /// </summary>
    public int? ParentId { get; set; }

    /// <summary>
    /// Данные CS2019.
    /// </summary>
    public ExportCustomerCs2019 Cs2019 { get; set; }

    /// <summary>
    /// Создает экземпляр класса <see cref="ExportCustomer"/>.
    /// </summary>
    public ExportCustomer()
    {
    }

}
