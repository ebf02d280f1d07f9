using System.Collections.Generic;
using Storage.Server.Contracts.ServerSettings;

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// A retention rule of a folder, with the rules set on folders above or below it that overlap it.
/// </summary>
public sealed class DirectoryRetentionPeriodSettingView
{
    /// <summary>
    /// The rule.
    /// </summary>
    public DirectoryRetentionPeriodSetting Setting { get; set; }

    /// <summary>
    /// Retention periods of overlapping rules by folder path; null for a rule without a folder.
    /// </summary>
    public Dictionary<string, ClearDirectoryPeriods> OverlappingSettings { get; set; }
}
