/*
 * Response wrapper whose Items list of CatalogValue entries stays null unless assigned.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Models.V2.ModuleAccess
{
	public sealed class AccessRightsResponceModel
	{
	    public List<CatalogValue> Items { get; set; } 
	}
}
