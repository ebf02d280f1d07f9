/*
 * Identifies a link by its Uid together with an editor type.
 */
using Storage.Server.Services.Documents;

namespace Storage.Server.Controllers.Models.Links;

public sealed class GetLinkInfoRequest
{
    public string? Uid { get; set; }

    public EditorType EditorType { get; set; }
}
