/*
 * Declares the user import flow as preview of a file, validation of rows and confirmation of rows,
 * each async for the current user with a cancellation token.
 */
using Storage.Server.Controllers.Models.V1.UserImport;
using Storage.Server.Contracts.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Services.UserImport;

public interface IUserImportApiService
{
	Task<UserImportFilePreviewResponse> PreviewFileAsync(
		UserImportFilePreviewRequest request,
		User currentUser,
		CancellationToken cancellationToken);

	Task<UserImportValidationResponse> ValidateAsync(
		UserImportRowsRequest request,
		User currentUser,
		CancellationToken cancellationToken);

	/// <summary>
	/// Only confirmation takes a server URL.
	/// </summary>
	Task<UserImportConfirmResponse> ConfirmAsync(
		UserImportRowsRequest request,
		User currentUser,
		string serverUrl,
		CancellationToken cancellationToken);
}
