/*
 * External link ids plus the enabled state to set on them.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.Statistics;

public sealed class SetEnabledExternalLinksRequest
{
    public ICollection<long>? Ids { get; set; }

    public bool IsEnabled { get; set; }
}
