/*
 * Accepts a RefreshEmailFoldersMessage for a scheduled e-mail folder refresh.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Impl.Emails;

public interface IScheduleRefreshEmailFolder
{
    void Register(RefreshEmailFoldersMessage refreshEmailFoldersMessage);
}
