// Stand-in for the repository of the earlier server's settings (its database cannot be had here); no
// caller in this build reads a setting through it.
using Storage.Server.Dal.Import;

namespace Storage.Server.Dal.Export.CommunityServer;

/// <summary>
/// Settings of the earlier server, beside <see cref="CommunityServerRepository"/>.
/// </summary>
public sealed class CsSettingsRepository : ICsSettingsRepository
{
}
