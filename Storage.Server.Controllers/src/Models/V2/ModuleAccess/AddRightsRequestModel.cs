/*
 * Request pairing a list of long Ids with a single Modules value.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Controllers.Models.V2.ModuleAccess
{
	public sealed class AddRightsRequestModel
	{
		public List<long> Ids { get; set; } 

		public Modules Module { get; set; }
	}
}
