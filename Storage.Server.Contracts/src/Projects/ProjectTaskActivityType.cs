namespace Storage.Server.Contracts.Projects
{
	/// <summary>
	/// Starts at 1; values are stored with activity records.
	/// </summary>
	public enum ProjectTaskActivityType
	{
		Comment = 1,
		History = 2,
		ChangeStatus = 3,
		ChangeTask = 4,
		UploadAttachments = 5,
		DeleteAttachments = 6,
		AddTask = 7,
		AssignTask = 8,
		AddLink = 9,
		RemoveLink = 10,
		CommentChanged = 11,
		TaskCloned = 12,
		SubtaskAdd = 13,
		SubtaskDeleted = 14,
		TagAdded = 15,
		TagDeleted = 16,
		Webhook = 17,
		/// <summary>
		/// Resolution note of another version (ProjectService copies it with the comments when a task is cloned); a new value.
		/// </summary>
		Resolve = 18,
		/// <summary>
		/// Labels given to a task (ProjectLabelService of another version): the same as TagAdded.
		/// </summary>
		AddTags = TagAdded,
		/// <summary>
		/// A task's labels replaced (ProjectLabelService of another version); a new value.
		/// </summary>
		ChangeTags = 19
	}
}
