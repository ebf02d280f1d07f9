// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Holds where file content is kept: a local folder read from configuration ("FileStorage:RootDirectory").
using Microsoft.Extensions.Configuration;

namespace FileStorage.Core;

/// <summary>
/// Settings of the local file storage. The root folder comes from the "FileStorage:RootDirectory"
/// key: from the configuration given to <see cref="Configure"/> (the host calls it at start), else
/// from the environment (FileStorage__RootDirectory) or appsettings.json beside the program or in
/// the working folder. A relative path is taken from the program folder. Without a setting the
/// content goes to "filestorage" beside the program.
/// </summary>
public sealed class FileStorageSettings
{
    public const string SectionName = "FileStorage";
    public const string RootDirectoryKey = SectionName + ":RootDirectory";
    private const string DefaultFolder = "filestorage";

    private static IConfiguration _configuration;

    public FileStorageSettings()
        : this(_configuration ?? LoadConfiguration())
    {
    }

    public FileStorageSettings(IConfiguration configuration)
    {
        var value = configuration?[RootDirectoryKey];
        if (string.IsNullOrWhiteSpace(value))
            value = DefaultFolder;
        RootDirectory = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(AppContext.BaseDirectory, value));
    }

    /// <summary>Full path of the folder that holds all stored content.</summary>
    public string RootDirectory { get; }

    /// <summary>Sets the configuration that later settings are read from.</summary>
    public static void Configure(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    private static IConfiguration LoadConfiguration()
    {
        var builder = new ConfigurationBuilder();
        foreach (var folder in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }.Distinct())
            builder.AddJsonFile(Path.Combine(folder, "appsettings.json"), optional: true, reloadOnChange: false);
        builder.AddEnvironmentVariables();
        return builder.Build();
    }
}
