/*
 * Pairs a string key, set at construction, with a mutable busy flag that starts false.
 */
namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailFolderLockItem
{
	public EmailFolderLockItem(
		string key)
		=> Key = key;

	public string Key { get; set; }
	public bool IsBusy { get; set; }
}
