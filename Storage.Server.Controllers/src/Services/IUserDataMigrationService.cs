/*
 * Declares the operations on user data migration: starting it, reading batch, pair and history
 * status and reports, listing batches, and cancelling or retrying work. Every call takes a request
 * model plus the current user, so an implementation has the caller at hand for each read or
 * change.
 */
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services;

public interface IUserDataMigrationService
{
	MigrateUserDataResponse MigrateUserData(MigrateUserDataRequest request, User currentUser);

	UserDataMigrationBatchStatusResponse GetUserDataMigrationBatchStatus(
		UserDataMigrationBatchStatusRequest request,
		User currentUser);

	UserDataMigrationPairStatusResponse GetUserDataMigrationPairStatus(
		UserDataMigrationPairStatusRequest request,
		User currentUser);

	UserDataMigrationHistoryResponse GetUserDataMigrationHistory(
		UserDataMigrationHistoryRequest request,
		User currentUser);

	UserDataMigrationPairReportResponse GetUserDataMigrationPairReport(
		UserDataMigrationPairReportRequest request,
		User currentUser);

	UserDataMigrationBatchesResponse GetUserDataMigrationBatches(
		UserDataMigrationBatchesRequest request,
		User currentUser);

	/// <summary>
	/// Returns nothing; cancelling a whole batch is the separate call below.
	/// </summary>
	void CancelUserDataMigration(CancelUserDataMigrationRequest request, User currentUser);

	void CancelUserDataMigrationBatch(CancelUserDataMigrationBatchRequest request, User currentUser);

	RetryUserDataMigrationResponse RetryUserDataMigration(RetryUserDataMigrationRequest request, User currentUser);
}
