/*
 * Holds the current RequestSource; Use returns an IDisposable, so callers scope a source with a
 * using block.
 */
using System;
using Storage.Server.Contracts.McpAudit;

namespace Storage.Server.Services.McpAudit;

public interface IRequestSourceContext
{
    RequestSource Current { get; }

    IDisposable Use(RequestSource source);
}
