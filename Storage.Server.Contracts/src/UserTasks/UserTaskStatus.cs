namespace Storage.Server.Contracts.UserTasks
{
	public enum UserTaskStatus
	{
		/// <summary>
		/// Negative values are failure or cancel end states; Done, DoneWithErrors and LocalCleared
		/// are later states.
		/// </summary>
		Canceled = -2,
        Error = -1,
		Unknown = 0,
		Register = 1,
		Start = 2,
		Done = 3,
		DoneWithErrors = 4,
		LocalCleared = 5,
		/// <summary>The same as Register.</summary>
		Registered = Register,
		/// <summary>The same as Start.</summary>
		Started = Start,
		/// <summary>The same as DoneWithErrors.</summary>
		DoneWithWarnings = DoneWithErrors,
		// Names of the same states used by the handlers of part 009 (another version).
		/// <summary>The same as Done.</summary>
		Completed = Done, Complete = Done, Success = Done, OnDone = Done, Finish = Done, Ok = Done,
		/// <summary>The same as Error.</summary>
		Failed = Error, Fail = Error, ProcessingError = Error,
		/// <summary>The same as Start (the task is being worked on).</summary>
		Run = Start, InProgress = Start, InProccess = Start, Processing = Start, Running = Start, InWork = Start,
		Process = Start, ExecutionByUser = Start, Confirmed = Start,
		/// <summary>The same as Register (waiting to be taken).</summary>
		New = Register, Created = Register, Waiting = Register, ReadyForProcessing = Register,
		/// <summary>The same as DoneWithErrors.</summary>
		CompletedWithErrors = DoneWithErrors, Warning = DoneWithErrors,
		/// <summary>Finished with part of the work failed (009 FederationSyncMessageHandler: some servers synced, some not): the same as DoneWithErrors.</summary>
		Finished = DoneWithErrors,
		/// <summary>Paused by the user (storage migrations); the next free number after LocalCleared.</summary>
		Suspended = 6,
		/// <summary>The same as Register (LocalProfileService of another version).</summary>
		Pending = Register,
		// Names used by the 006 data migration service (another version).
		/// <summary>The same as Start.</summary>
		Working = Start,
		/// <summary>The same as Canceled (cancelled by the user).</summary>
		CancelledByUser = Canceled,
		/// <summary>Cancelled by the program, not by the user (UserDataMigrationService of another version); a new value below Canceled.</summary>
		CancelledBySystem = -3,
		/// <summary>The task's entity was not found (004 DocumentService/DirectoryService of another version); a new value.</summary>
		NotFoundEntity = 7,
		/// <summary>The same as Canceled (009 MigrateUserDataMessageHandler of another version).</summary>
		Cancelled = Canceled,
		/// <summary>The same as Start: the data migration task taken into work, so that a second delivery resumes it
		/// (009 MigrateUserDataMessageHandler of another version; the services set Working/Running before they publish).</summary>
		InitialEnqueue = Start
	}
}
