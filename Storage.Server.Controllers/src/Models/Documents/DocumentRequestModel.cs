/*
 * Request body listing document ids. The list has no default value.
 */
namespace Storage.Server.Controllers.Models.Documents;

public sealed class DocumentRequestModel
{
    public List<long> Ids { get; set; } = null!;
}
