/*
 * Nullable collection of external link ids to delete.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.Statistics;

public sealed class DeleteExternalLinksRequest
{
    public ICollection<long>? Ids { get; set; }
}
