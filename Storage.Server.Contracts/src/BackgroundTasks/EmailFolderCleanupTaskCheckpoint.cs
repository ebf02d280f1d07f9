/*
 * Records how far a folder cleanup task has got: its step number, the last id reached and
 * free-text comments.
 */
namespace Storage.Server.Contracts.BackgroundTasks
{
    public sealed class EmailFolderCleanupTaskCheckpoint
    {
        public int Step { get; set; }

        public long LastId { get; set; }

        public string Comments { get; set; }
    }
}
