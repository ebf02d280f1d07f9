/*
 * Declares an asynchronous parser that turns a stream into an import CSV document according to
 * import settings, with cancellation.
 */
using Storage.Server.Controllers.Models.V1.UserImport;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Services.UserImport;

internal interface IUserImportCsvParser
{
	Task<UserImportCsvDocument> ParseAsync(
		Stream stream,
		UserImportSettingsDto settings,
		CancellationToken cancellationToken);
}
