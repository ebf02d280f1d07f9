/*
 * WebDavFoundItem holds the result of a path lookup as a directory, a document, a name and a Found
 * flag, and WebDavItemInfo describes a resource for listings, nesting Children and Files lists of
 * itself.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class WebDavFoundItem
	{
		public DocumentDirectory Directory { get; set; }
		public DocumentDataModel Document { get; set; }
		public string Name { get; set; }
		public bool Found { get; set; }
	}

	public sealed class WebDavItemInfo
	{
		public string Name { get; set; }
		public long Size { get; set; }
		public DateTime? CreationDate { get; set; }
		public DateTime? LastModified { get; set; }
		public List<WebDavItemInfo> Children { get; set; }
		public List<WebDavItemInfo> Files { get; set; }
		public string ContentType { get; set; }
	}
}
