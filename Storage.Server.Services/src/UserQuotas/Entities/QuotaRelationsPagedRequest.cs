using Storage.Server.Services.Common;

namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Страничный запрос для получения связей квот (пользователи и папки)
/// </summary>
public sealed class QuotaRelationsPagedRequest : BasePagedRequest
{
    /// <summary>
    /// Идентификатор учреждения для фильтрации связей квот
    /// </summary>
	public int CustomerId { get; set; }

    /// <summary>
    /// Поле для сортировки (UserQuota, DirectoryQuota, Customer)
    /// </summary>
    public string SortBy { get; set; }

    /// <summary>
    /// Направление сортировки (ascend, descend)
    /// </summary>
    public string SortDirection { get; set; }
}
