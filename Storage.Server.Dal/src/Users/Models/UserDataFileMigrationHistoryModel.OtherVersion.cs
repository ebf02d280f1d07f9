namespace Storage.Server.Dal.Users.Models;

/// <summary>
/// Объект хранения информации о перемещаемых/удаляемых файлах при смене владельца.
/// </summary>
/// <remarks>Файлами могут быть так же добавлены в историю и папки.</remarks>
public sealed class UserDataFileMigrationHistoryModel
{
	/// <summary>
	/// Id задания смены владельца. В одно задание может входить до 1000 файлов-папок.
	/// </summary>
	public long ProcessId { get; set; }

	/// <summary>
	/// Id перемещаемого документа.
	/// </summary>
	public long DocumentId { get; set; }

	/// <summary>
	/// Статус ошибки: истина - успешно.
	/// </summary>
	public bool IsSuccess { get; set; }

	/// <summary>
	/// Текст ошибки.
	/// </summary>
	public string ErrorMessage { get; set; }

	/// <summary>
	/// Код ошибки.
	/// </summary>
	public int ErrorCode { get; set; }

	/// <summary>
	/// Истина - документ откачен на предыдущий владельца (был перемещен в файл-помойку).
	/// </summary>
	public bool IsRolledBack { get; set; }

	/// <summary>
	/// Id of the document on the target owner's side; null when no target document exists.
	/// </summary>
	public long? TargetDocumentId { get; set; }

	/// <summary>
	/// Id корневой папки, которую нужно удалить, когда документ был перемещен.
	/// </summary>
	/// <remarks>
	/// Если Id корневой папки есть только у некоторых связанных файлов, то считаем что эта папка должна быть удалена после перемещения папки с данным файлом.
	/// Таких корневых папок может быть несколько, так как папка может содержать связанные файлы у которых различные корневые папки.
	/// Id дочерних файлов не сохраняются, так как дочерние дай автоматически обработаются на стороне сервиса.
	/// </remarks>
	public long? SourceDirectoryId { get; set; }
}
