namespace Storage.Server.Dal.Import;

/// <summary>
/// Settings of the earlier server that the export reads beside <see cref="ICommunityServerRepository"/>;
/// registered with it by the host's RepositoryLoad. No caller in this build reads a setting through it yet.
/// </summary>
public interface ICsSettingsRepository
{
}
