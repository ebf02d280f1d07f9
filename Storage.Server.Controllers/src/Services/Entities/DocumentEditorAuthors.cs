/*
 * Collects who edited a document: known Users, monitoring authors and anonymous link ids, plus
 * flags for anonymous or unknown authors.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Documents;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class DocumentEditorAuthors
	{
		public bool HasAnonymousAuthor { get; set; }
		public bool HasUnknownAuthor { get; set; }
		public List<User> Users { get; } = new();
		public List<DocumentMonitoringAuthor> MonitoringAuthors { get; } = new();

		public HashSet<long> AnonymousLinkIds { get; } = new();

		/// <summary>
		/// The first user in Users, or null when the list is empty.
		/// </summary>
		public User PrimaryUser => Users.FirstOrDefault();
	}
}
