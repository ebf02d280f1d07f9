/*
 * Declares storage for import sessions keyed by import id, with a lookup whose status tells
 * missing entries from expired ones.
 */
namespace Storage.Server.Controllers.Services.UserImport;

internal interface IUserImportSessionStorage
{
	void Save(UserImportSession session);

	UserImportSession GetOrAdd(UserImportSession session);

	UserImportSessionLookupStatus Find(string importId, out UserImportSession session);

	void Remove(string importId);
}

internal enum UserImportSessionLookupStatus
{
	Found,
	NotFound,
	Expired,
}
