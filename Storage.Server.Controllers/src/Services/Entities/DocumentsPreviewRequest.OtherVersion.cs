/*
 * Selects documents to preview, by directory or by explicit ids, with optional offset, size and
 * sort order.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class DocumentsPreviewRequest
	{
		public long? DirectoryId { get; set; }
		public List<long> DocumentIds { get; set; }
		public long? Offset { get; set; }
		public long? Size { get; set; }
		public int? SortOrder { get; set; }
	}
}
