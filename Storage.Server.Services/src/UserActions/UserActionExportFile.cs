/*
 * Carries a file name together with a stream of that file's content.
 */
namespace Storage.Server.Services.UserActions;

public sealed class UserActionExportFile
{
    public string Name { get; set; }

    public Stream Stream { get; set; }
}
