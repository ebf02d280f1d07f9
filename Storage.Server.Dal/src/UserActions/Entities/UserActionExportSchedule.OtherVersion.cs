namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Описывает настройки выполнения экспорта для компании.
/// Используется ExportActionsHostedService.
/// </summary>
public sealed class UserActionExportSchedule
{
	/// <summary>
	/// One export schedule row per customer; LastActionDate is null until something has been
	/// exported.
	/// </summary>
	public long Id { get; set; }

	public int CustomerId { get; set; }

	public DateTime? LastActionDate { get; set; }

	public ActionExportStatus Status { get; set; }
}
