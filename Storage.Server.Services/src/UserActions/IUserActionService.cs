/*
 * Declares the user action log: StartAsync and StopAsync take cancellation tokens, items are saved
 * synchronously or asynchronously, and records are listed, counted, paged for viewing and
 * exported. Separate members take external actions, list action types by count, offset, query and
 * culture, set the export schedule status of a customer, and page one entity's history.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Common;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.UserActions
{
    public interface IUserActionService
    {
        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
        void Save(List<UserActionData> items);
        Task SaveAsync(ICollection<UserActionData> items);
        List<UserActionData> List(UserActionRequest request);
        GetUserActionsPagesResponse ViewList(BasePagedRequest request, User user);
        Task<GetUserActionsPagesResponse> ViewListAsync(BasePagedRequest request, User user, CancellationToken cancellationToken);
        UserActionExportFile Export(BasePagedRequest request, User user);
        int Count(UserActionRequest request);
        /// <summary>
        /// Paging arguments come as count then offset, the same order HistoryViewList uses.
        /// </summary>
        List<UserActionTypeInfo> ListOfUserActionTypes(int count, int offset, string query, string culture);
        void SaveExternal(List<ExternalUserAction> actions);

        void ChangeExportScheduleStatus(int customerId, ActionExportStatus status);

        GetUserActionsPagesResponse HistoryViewList(long id, User user, EntityTypes type, int count, int offset);
    }
}
