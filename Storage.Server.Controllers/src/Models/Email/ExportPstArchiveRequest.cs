/*
 * Request body naming the file to export to, with optional folder and user-email ids and an email
 * string.
 */
namespace Storage.Server.Controllers.Models.Email;

public sealed class ExportPstArchiveRequest
{
	public long FileId { get; set; }

	public long? FolderId { get; set; }

	public long? UserEmailId { get; set; }

	public string Email { get; set; } = null!;
}
