/*
 * Holds the inputs of an editor save: the document Key, the content as a URL or a Stream, the
 * authors, session state, the changes URL and the context.
 */
using System.IO;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class DocumentEditorSaveRequest
	{
		public string Key { get; set; }
		public string ContentUrl { get; set; }
		public Stream Content { get; set; }
		public DocumentEditorAuthors Authors { get; set; }
		public bool SessionClosed { get; set; }
		public string ChangesUrl { get; set; }
		public object Source { get; set; }
		public ApiContext Context { get; set; }
	}
}
