namespace Storage.Server.Controllers.Extensions;

using System;
using Storage.Server.Contracts.Models;

/// <summary>
/// Platform (desktop or mobile) of a connection, from the operating system its client reported.
/// </summary>
public static class PlatformExtensions
{
    private static readonly string[] MobileSystems = { "android", "ios", "iphone", "ipad", "ipados", "harmonyos", "windows phone", "blackberry" };
    private static readonly string[] DesktopSystems = { "windows", "mac os", "macos", "os x", "linux", "ubuntu", "debian", "fedora", "chrome os", "chromeos", "freebsd" };

    /// <summary>
    /// Mobile for Android, iOS and other phone systems, Desktop for Windows, macOS and Linux;
    /// Other when neither the OS nor the user agent tells. The OS wins over the user agent.
    /// </summary>
    public static DeviceKindType ClassifyPlatform(this string os, string userAgent)
    {
        var byOs = Classify(os);
        return byOs != DeviceKindType.Other ? byOs : Classify(userAgent);
    }

    private static DeviceKindType Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return DeviceKindType.Other;

        // Mobile first: Android user agents also name Linux.
        foreach (var name in MobileSystems)
            if (text.Contains(name, StringComparison.OrdinalIgnoreCase))
                return DeviceKindType.Mobile;

        foreach (var name in DesktopSystems)
            if (text.Contains(name, StringComparison.OrdinalIgnoreCase))
                return DeviceKindType.Desktop;

        return DeviceKindType.Other;
    }
}
