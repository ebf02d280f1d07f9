using Newtonsoft.Json;
using Storage.Server.Controllers.Models.JsonConverters;

namespace Storage.Server.Controllers.Models.V2.FileGroups
{

	/// <summary>
	/// Group/Simple file types for clients
	/// </summary>
	public sealed class FileGroupModel
	{
		/// <summary>
		/// Unique ID of the profile file group
		/// </summary>
		public long Id { get; set; }

		/// <summary>
		/// Customer(profile contragent) ID
		/// </summary>
		public int? CustomerId { get; set; }

		/// <summary>
		/// File Type/Group Title name for clients
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Is this a system file type from profile settings?
		/// If true, this file type will not save to the database by admin
		/// if SimpleFileTypeIDs are empty
		/// </summary>
		public bool IsSystem { get; set; }

		/// <summary>
		/// List of allowed file extensions
		/// 'doc', 'docx', 'rtf', 'pdf', etc
		/// Unsupported file extensions, just save to the database,
		/// But don't show the file type on the portal
		/// </summary>
		[JsonConverter(typeof(StringArrayJsonConverter))]
		public string[] IncludeFiles { get; set; }

		/// <summary>
		/// List of files which are NOT included in this File Type/Group
		/// </summary>
		[JsonConverter(typeof(StringArrayJsonConverter))]
		public string[] ExcludeFiles { get; set; }

		/// <summary>
		/// List of basic MimeTypes, which will be checked
		/// and convert all powerpoint formats to basic xml mime types
		/// </summary>
		[JsonConverter(typeof(StringArrayJsonConverter))]
		public string[] MimeTypeCheck { get; set; }
	}
}
