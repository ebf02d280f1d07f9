/*
 * Response with one boolean, ExistsUser, reporting whether the user exists.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public sealed class ExistsUserResponce
{
    public bool ExistsUser { get; set; }
}
