/*
 * Per-user retention settings for clearing the trash and selected directories, in three shapes:
 * stored settings, a request and a response. ToRequest on the response turns it back into a
 * request. It maps each directory entry to an id plus retention and notification periods, and
 * converts the trash entry through ToPeriodInput.
 */
namespace Storage.Server.Contracts.ServerSettings;

public sealed class UserClearDirectorySettings
{
    public DirectoryRetentionPeriodSetting? ClearTrashSettings { get; set; }
    public ICollection<DirectoryRetentionPeriodSetting>? CleanSelectedDirectoriesSettings { get; set; }
}

public sealed class UserDirectoryPeriodWithIdInput
{
    public long DirectoryId { get; set; }
    public ClearDirectoryPeriods RetentionPeriod { get; set; }
    public ClearDirectoryNotifyPeriods NotificationPeriod { get; set; }
}

public sealed class UserClearDirectorySettingsRequest
{
    public ClearDirectoryPeriodRequest? ClearTrashSettings { get; set; }
    public ICollection<UserDirectoryPeriodWithIdInput>? CleanSelectedDirectoriesSettings { get; set; }
}

public sealed class UserClearDirectorySettingsResponse
{
    public DirectoryRetentionPeriodSettingResponse? ClearTrashSettings { get; set; }
    public ICollection<DirectoryRetentionPeriodSettingResponse>? CleanSelectedDirectoriesSettings { get; set; }

    /// <summary>
    /// Returns null for a null response. A null directory list stays null, and a null trash entry
    /// becomes a null ClearTrashSettings. Example: a response with two directory entries gives a
    /// request with two UserDirectoryPeriodWithIdInput items in the same order.
    /// </summary>
    public static UserClearDirectorySettingsRequest? ToRequest(
        UserClearDirectorySettingsResponse? response)
    {
        if (response == null)
        {
            return null;
        }

        return new UserClearDirectorySettingsRequest
        {
            ClearTrashSettings = ToPeriodInput(response.ClearTrashSettings),
            CleanSelectedDirectoriesSettings = response.CleanSelectedDirectoriesSettings?
                .Select(s => new UserDirectoryPeriodWithIdInput
                {
                    DirectoryId = s.DirectoryId,
                    RetentionPeriod = s.RetentionPeriod,
                    NotificationPeriod = s.NotificationPeriod
                })
                .ToList()
        };
    }

    /// <summary>
    /// Copies only the retention and notification periods into a new ClearDirectoryPeriodRequest,
    /// and maps a null setting to null.
    /// </summary>
    private static ClearDirectoryPeriodRequest? ToPeriodInput(DirectoryRetentionPeriodSettingResponse? setting)
    {
        if (setting == null)
        {
            return null;
        }

        return new ClearDirectoryPeriodRequest
        {
            RetentionPeriod = setting.RetentionPeriod,
            NotificationPeriod = setting.NotificationPeriod
        };
    }
}
