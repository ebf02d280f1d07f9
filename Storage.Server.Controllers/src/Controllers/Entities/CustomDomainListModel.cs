/*
 * Holds a list of CustomDomainModel items, each a domain string with an optional id.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public class CustomDomainListModel
{
	public List<CustomDomainModel> Domains { get; set; }
}
