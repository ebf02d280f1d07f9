/*
 * Carries the parameters of one document download: the target Id with an optional FileId or Uid,
 * the requesting user and ApiContext, cancellation, and response flags.
 */
using System.Threading;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class DocumentDownloadRequest
	{
		public long Id { get; set; }
		public User User { get; set; }
		public CancellationToken CancellationToken { get; set; }
		public bool EnableRangeProcessing { get; set; }
		public bool Download { get; set; }
		public bool Preview { get; set; }
		public long? FileId { get; set; }
		public string Uid { get; set; }
		public ApiContext Context { get; set; }
	}
}
