namespace Storage.Server.Contracts.Projects
{
	/// <summary>
	/// FlexibleTables is 5, which equals Projects | Tasks, so it cannot be read as a combination of
	/// bits.
	/// </summary>
	public enum ProjectReturnDataType
	{
		/// <summary>
		/// Все
		/// </summary>
		All = 0,

		/// <summary>
		/// Проекты
		/// </summary>
		Projects = 1,

		/// <summary>
		/// Этапы
		/// </summary>
		Sprints = 2,

		/// <summary>
		/// Задачи
		/// </summary>
		Tasks = 4,

		/// <summary>
		/// Гибкие таблицы.
		/// </summary>
		FlexibleTables = 5
	}
}
