namespace Storage.Server.Contracts.UserTasks
{
	public enum UserTaskType
	{
		/// <summary>
		/// Gaps of 100 separate the groups; keep new members inside their group's range.
		/// </summary>
		Unknown = 0,
		ConvertDocument = 1,
		CopyDirectory = 2,
		DeleteDirectory = 3,
		MoveDirectory = 4,
		ArchiveDirectory = 5,
		UploadFileToFolderStorage = 6,
		UploadFileToStorage = 7,
		UploadAvatar = 8,
		StartExportFromCs = 9,
		SendSmtpEmailMessage = 10,
		CreateArchiveDirectory = 11,
		UnarchivingFile = 12,
		DeleteUser = 13,
		MigrateStorage = 14,
		MigrateFile = 15,
		MigrateUserDataBatch = 16,
		MigrateUserData = 17,
		BlockUser = 18,
		LdapSync = 19,
		FederationSync = 20,
		MigrateQuotaStorage = 21,
		MigrateQuotaUser = 22,
		/// <summary>Clear the disk space of a quota; the next free number after MigrateQuotaUser.</summary>
		ClearDiskQuota = 23,

		/// <summary>
		/// Document operations start at 100.
		/// </summary>
		DocumentAction = 100,

		/// <summary>
		/// Project and mail tasks start at 200.
		/// </summary>
		TaskExport = 200,
		ProjectExport = 201,
		ProjectImport = 202,

		EmailPstExport = 203,
		PreviewDocument = 204,
		PreviewEmailAttachment = 205,

		RecognitionDocument = 206
	}
}
