/*
 * Status values that IUserActionRepository.SaveSchedule records for a customer's export schedule.
 */
namespace Storage.Server.Dal.UserActions.Entities;

public enum ActionExportStatus
{
    Enabled = 0,
    Disabled = 1,
    Execute = 2,
}
