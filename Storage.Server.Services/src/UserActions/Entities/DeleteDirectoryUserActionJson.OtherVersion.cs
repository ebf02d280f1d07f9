/*
 * Carries the data-layer DocumentDirectory entity itself; DirectoryUserActionJson derives from
 * this class.
 */
namespace Storage.Server.Services.UserActions.Entities;

public class DeleteDirectoryUserActionJson : UserActionJsonBase
{
	public Dal.Files.Entities.DocumentDirectory Directory { get; set; }
}
