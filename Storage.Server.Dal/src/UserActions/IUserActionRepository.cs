/*
 * Declares persistence for user action audit records: saving records and their descriptions,
 * filtered reads and counts with sync and async variants, a catalogue of action types with levels
 * and a culture argument, per-customer export schedules, and user activity queries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Dal.UserActions;

public interface IUserActionRepository
{
    List<UserActionData> Save(List<UserActionData> items);

    List<UserActionDescription> SaveDescriptions(List<UserActionDescription> descriptions);

    List<UserActionData> GetList(UserActionRequest actionRequest);

    Task<List<UserActionData>> GetListAsync(UserActionRequest actionRequest, CancellationToken cancellationToken);

    /// <summary>
    /// Takes count before offset, the reverse of offset-first paging elsewhere, so arguments are
    /// easy to swap by mistake.
    /// </summary>
    List<UserActionTypeInfo> GetActionTypes(int count, int offset, string like, string culture);

    void UpdateActionTypeLevel(int level, long id);

    List<UserActionTypeInfo> SaveActionTypes(List<UserActionTypeInfo> types);

    UserActionTypeInfo GetActionTypeByCode(string typeCode, string culture);

    /// <summary>
    ///     количество записей по запросу
    /// </summary>
    int Count(UserActionRequest actionRequest);

    /// <summary>
    ///     количество записей по запросу (async)
    /// </summary>
    Task<int> CountAsync(UserActionRequest actionRequest, CancellationToken cancellationToken);

    /// <summary>
    /// Schedules are keyed by an int customer id; GetSchedule(int) reads one back and the
    /// parameterless overload returns a list.
    /// </summary>
    void SaveSchedule(int customerId, ActionExportStatus status);

    List<UserActionExportSchedule> GetSchedule();

    void UpdateSchedule(UserActionExportSchedule schedule);

    UserActionExportSchedule GetSchedule(int customerId);

    IEnumerable<Storage.Server.Dal.Core.Entities.UserActivity> GetUserActivites(GetUserActivityRequest request);
}
