/*
 * Base class for email tasks tied to a stored background task record. The constructor rejects a
 * null record, then copies its id and checkpoint into the inherited task state and stores the
 * session.
 */
using System;
using Storage.Server.Contracts.BackgroundTasks;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Фоновая задача приложения, привязанная к папке.
	/// </summary>
	public abstract class EmailFolderTask : EmailTask
	{
		public EmailSession Session { get; set; }

		protected EmailFolderTask(EmailTaskType type, long userEmailId, EmailBackgroundTask backgroundTask, EmailSession session)
			: base(type, userEmailId)
		{
			if (backgroundTask == null)
			{
				throw new ArgumentNullException(nameof(backgroundTask));
			}
			BackgroundTask = backgroundTask;
			BackgroundTaskId = backgroundTask.Id;
			Checkpoint = backgroundTask.Checkpoint;
			Session = session;
		}
	}
}
