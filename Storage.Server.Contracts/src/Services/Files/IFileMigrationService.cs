/*
 * Declares migrating a file to a target storage. Overloads add a failure-reason out parameter, a
 * migration task id with a lease token, or both, and a batch call takes file identifiers with an
 * optional storage migration id and returns user tasks.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Services.Files
{
	public interface IFileMigrationService
	{
		bool MigrateFile(long fileId, long targetStorageId);
		bool MigrateFile(long fileId, long targetStorageId, out string failureReason);
		bool MigrateFile(long fileId, long targetStorageId, long migrationTaskId, string leaseToken);

		bool MigrateFile(long fileId, long targetStorageId, long migrationTaskId, string leaseToken,
			out string failureReason);

		IEnumerable<UserTask> MigrateFilesBatch(IEnumerable<FileIdentifier> filesToMigrate,
			long? storageMigrationId);
	}
}
