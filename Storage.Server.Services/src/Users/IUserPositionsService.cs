using System.Collections.Generic;
using Storage.Server.Dal.Users;

namespace Storage.Server.Services.Users
{
	/// <summary>
	/// Сервис должности пользователя (справочник сотрудников)
	/// </summary>
	public interface IUserPositionsService
	{
		/// <summary>
		/// Получить все должности всех пользователей
		/// </summary>
		Dictionary<long, List<UserPositionItem>> GetAllPositions();

		/// <summary>
		/// Получить должности пользователей из справочника
		/// </summary>
		/// <param name="userIds">id пользователей</param>
		/// <returns>должности пользователей</returns>
		Dictionary<long, List<UserPositionItem>> GetPositions(ICollection<long> userIds);

		/// <summary>
		/// Обновить должности пользователя
		/// </summary>
		void UpdatePositions(ICollection<UserPositionItem> positions, long userId);

		/// <summary>
		/// Отфильтрованный список
		/// </summary>
		/// <param name="customerIds">id клиента</param>
		/// <param name="count">количество записей</param>
		/// <param name="offset">пропустить записей</param>
		/// <param name="like">условие нахождения</param>
		/// <returns>должности</returns>
		IEnumerable<UserPositionItem> List(ICollection<int> customerIds, int count, int offset, string like);

		/// <summary>
		/// естественный поиск должностей для поиска по подчиненным
		/// </summary>
		/// <param name="positionIds">id должности</param>
		/// <returns>должности включая равнозначную должность</returns>
		IEnumerable<long> GetEquivalentPositionIds(ICollection<long> positionIds);

		/// <summary>
		/// Количество должностей пользователя
		/// </summary>
		int Count(ICollection<int> customerIds, string like);

		/// <summary>
		/// Список начальников
		/// </summary>
		/// <param name="customerIds">id клиента</param>
		/// <param name="count">количество записей</param>
		/// <param name="offset">пропустить записей</param>
		/// <param name="like">условие нахождения</param>
		/// <returns>должности</returns>
		IEnumerable<SupervizorConainer> GetSupervizors(ICollection<int> customerIds, int count, int offset, string like);

		/// <summary>
		/// Получить кол-во начальников
		/// </summary>
		/// <param name="customerIds">id клиента</param>
		/// <param name="like">условие нахождения</param>
		/// <returns>должности</returns>
		int GetSupervizorListCount(ICollection<int> customerIds, string like);
	}
}
