/*
 * Nullable list of task ids whose labels are requested.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.ProjectLabels.Requests;

public sealed class GetLabelsByTaskIdsRequest
{
    public List<long>? TaskIds { get; set; }
}
