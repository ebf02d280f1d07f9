using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// Результат экспорта заявки
/// </summary>
public sealed class ExportResult
{
	/// <summary>
	/// Файл
	/// </summary>
	public Stream Stream { get; set; }

	/// <summary>
	/// Лмя файла
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Тип файла которой веренул формат для экспорта
	/// </summary>
	public string OutputType { get; set; }

	/// <summary>
	/// Тип файла, который был запрошен
	/// </summary>
	public string MimeType { get; set; }

	/// <summary>
	/// Заявка из которой собирался файл экспорта
	/// </summary>
	public ProjectTask ProjectTask { get; set; }

	/// <summary>
	/// Тип файла
	/// </summary>
	public string FileType { get; set; }
}
