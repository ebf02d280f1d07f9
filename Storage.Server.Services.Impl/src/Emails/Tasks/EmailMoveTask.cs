namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Фоновая задача переноса письма между папками одного почтового ящика.
	/// </summary>
	public sealed class EmailMoveTask : EmailTask
	{
		/// <summary>Идентификатор исходной папки, из которой переносится письмо.</summary>
		public long SourceFolderId { get; }
		/// <summary>Идентификатор папки назначения.</summary>
		public long DestinationFolderId { get; }

		public EmailMoveTask(long userEmailId, long sourceFolderId, long destinationFolderId) : base(EmailTaskType.Move, userEmailId)
		{
			SourceFolderId = sourceFolderId;
			DestinationFolderId = destinationFolderId;
		}
	}
}
