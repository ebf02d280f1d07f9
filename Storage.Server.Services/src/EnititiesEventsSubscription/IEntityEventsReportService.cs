using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.Models;
using System;
using System.Linq;



namespace Storage.Server.Services.EnititiesEventsSubscription
{
    /// <summary>
    /// Предоставление доступа к событиям сущностей и их формирование в отчёт
    /// </summary>
    public interface IEntityEventsReportService
    {
        /// <summary>
        /// Сформировать список событий подписки, информацию о владельце и задействованных пользователях
        /// </summary>
        EntityEventsReport CreateReport(User owner, EntitiesEventsSubsctiptionNotificationPeriods period, DateTime from, DateTime to, SubscriptionEventsAccess access);
    }
}
