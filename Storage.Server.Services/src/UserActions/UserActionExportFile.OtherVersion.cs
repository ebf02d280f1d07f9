/*
 * Pairs a file name with the stream that holds its content.
 */
namespace Storage.Server.Services.UserActions;

public sealed class UserActionExportFile
{
    public string Name { get; set; }
	public Stream Stream { get; set; }
}
