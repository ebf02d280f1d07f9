/*
 * Migration mode: Move, which is 0 and the default, or Copy.
 */
namespace Storage.Server.Contracts.UserTasks;

public enum MigrationMode
{
    Move = 0,
    Copy = 1
}
