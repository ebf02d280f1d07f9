/*
 * Two FNV-1a style 64-bit hashes turn a string, or an entity type plus id, into a long key; each
 * UTF-16 char is XORed in whole, not split into bytes.
 */
namespace Storage.Dal.Postgre.Impl.Locks;

public static class LockKeyEnv
{
	public static long GetLockKeyFnv(string resource)
	{
		const ulong offset = 14695981039346656037UL;
		const ulong prime = 1099511628211UL;

		var hash = offset;
		foreach (var ch in resource)
		{
			hash ^= ch;
			hash *= prime;
		}

		// The ulong-to-long cast can give a negative key here.
		return (long)hash;
	}

	public static long GetEntityAdvisoryLockKey(int entityType, string entityId)
	{
		const ulong offset = 14695981039346656037UL;
		const ulong prime  = 1099511628211UL;

		var hash = offset;

		// включаем в хэш entityType
		hash ^= (ulong)entityType;
		hash *= prime;

		// включаем в хэш entityId
		foreach (var ch in entityId)
		{
			hash ^= ch;
			hash *= prime;
		}

		// преобразуем в long без отрицательных значений
		return (long)(hash & 0x7FFFFFFFFFFFFFFF);
	}
}
