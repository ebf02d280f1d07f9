namespace Storage.Server.Contracts.Export;

/// <summary>
/// Данные CS2019 организации для экспорта.
/// </summary>
public sealed class ExportCustomerCs2019
{
    /// <summary>
    /// Идентификатор клиента.
    /// </summary>    
    public int TenantId { get; set; }

    /// <summary>
    /// Идентификатор администратора.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Создает экземпляр класса <see cref="ExportCustomerCs2019"/>.
    /// </summary>
    public ExportCustomerCs2019()
    {
    }

}
