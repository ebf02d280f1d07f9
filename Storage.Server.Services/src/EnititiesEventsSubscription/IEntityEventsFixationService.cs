using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using System.Collections.Generic;
using Storage.Server.Dal.UserActions.Entities;



namespace Storage.Server.Services.EnititiesEventsSubscription
{
    /// <summary>
    /// Вычисление того, подходит ли действие пользователя под условия определённых подписок, и последующая фиксация таких действий (создание записей в БД)
    /// </summary>
    public interface IEntityEventsFixationService
	{
		/// <summary>
		/// Receives actions that are already saved; it checks them against subscriptions and
		/// records those that match.
		/// </summary>
		void Fixate(IReadOnlyCollection<UserActionData> savedActions);
	}
}
