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
		DoneWithWarnings = DoneWithErrors
	}
}
