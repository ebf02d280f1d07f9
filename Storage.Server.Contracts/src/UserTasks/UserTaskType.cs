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
		/// <summary>The processing of the files of a quota storage migration; the next free number after ClearDiskQuota.</summary>
		MigrateQuotaStorageProcessFiles = 24,

		// Names of the same task types used by the handlers of part 009 (another version).
		/// <summary>The same as SendSmtpEmailMessage (an e-mail sent by SMTP on a user's behalf).</summary>
		SendNotificationEmail = SendSmtpEmailMessage,
		/// <summary>The same as MigrateFile.</summary>
		FileMigration = MigrateFile,
		/// <summary>The same as MigrateQuotaStorage.</summary>
		QuotaStorageMigration = MigrateQuotaStorage,
		/// <summary>The same as MigrateQuotaUser.</summary>
		UserStorageMigration = MigrateQuotaUser,
		/// <summary>The same as MigrateUserData (one pair of a data migration batch).</summary>
		DataMigration = MigrateUserData,
		// Names used by the 006 profile and data migration services (another version).
		/// <summary>The same as MigrateUserDataBatch (the batch task of a data migration).</summary>
		UserDataMigration = MigrateUserDataBatch, MigrateUsersBatch = MigrateUserDataBatch,
		/// <summary>The same as UploadAvatar.</summary>
		UpdatePhoto = UploadAvatar,
		/// <summary>The same as DeleteUser (deletion after the user's data is handed over).</summary>
		SafeDeleteUser = DeleteUser,
		/// <summary>The same as BlockUser (blocking after the user's data is handed over).</summary>
		SafeBlockUser = BlockUser,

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
		/// <summary>The same as EmailPstExport (EmailExportService of 006, another version).</summary>
		ExportPstArchive = EmailPstExport,
		PreviewDocument = 204,
		/// <summary>The same as PreviewDocument.</summary>
		FilePreview = PreviewDocument,
		PreviewEmailAttachment = 205,

		RecognitionDocument = 206
	}
}
