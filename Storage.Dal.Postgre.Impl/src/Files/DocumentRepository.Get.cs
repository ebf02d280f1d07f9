using Dapper;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files
{
	/// <summary>
	/// The members of IDocumentRepository that only the other piece (DocumentRepository.OtherVersion.cs, left
	/// out of the build as a second copy) holds: the plain Get and DeleteOldVersions.
	/// </summary>
	public sealed partial class DocumentRepository
	{
		/// <summary>
		/// Blocking form of GetDocuments; calling it on a context with a single-threaded scheduler
		/// can deadlock.
		/// </summary>
		public List<DocumentInfo> Get(GetDocument request)
		{
			return this.GetLocal(request).Result.ToList();
		}

		/// <summary>
		/// Keeps the newest `limit` editor versions and deletes the rest, returning the deleted rows.
		/// The version holding the document's current file sorts first and is never deleted, so it
		/// always counts toward the kept set. (From DocumentRepository.OtherVersion.cs.)
		/// </summary>
		public ICollection<DocumentVersion> DeleteOldVersions(long docId, int limit = 99)
		{
			using (var connection = GetConnection())
			using (var tr = connection.BeginTransaction())
			{
				// The advisory lock blocks concurrent commits and links; the row lock on the document
				// keeps its FileId fixed while the ordering below depends on it.
				connection.Execute("SELECT pg_advisory_xact_lock(:DocId)", new { DocId = docId }, tr);
				connection.Execute("SELECT 1 FROM \"Documents\" WHERE \"Id\"=:DocId FOR UPDATE", new { DocId = docId }, tr);

				// Example with limit 99 and 120 editor versions: rows from the 100th onward in the
				// order "current first, then Number descending" are removed, i.e. the 21 oldest
				// non-current ones. Matching on Timestamp as well as FileId narrows the delete to the
				// exact rows picked by the subquery.
				const string sql = @"DELETE FROM ""DocumentVersions"" dv
USING (SELECT dv.""DocumentId"", dv.""FileId"", dv.""Timestamp"", d.""FileId"" AS ""CurrentFileId""
    FROM ""DocumentVersions"" dv
    INNER JOIN ""Documents"" d ON d.""Id"" = dv.""DocumentId""
    WHERE dv.""DocumentId"" = :DocId
      AND dv.""RevisionId"" IS NULL
    ORDER BY (dv.""FileId"" = d.""FileId"") DESC, dv.""Number"" DESC
    OFFSET :Limit) old
WHERE dv.""DocumentId"" = old.""DocumentId""
  AND dv.""FileId"" = old.""FileId""
  AND dv.""Timestamp"" = old.""Timestamp""
  AND dv.""FileId"" <> old.""CurrentFileId""
RETURNING dv.""DocumentId"", dv.""FileId"", dv.""ChangesFileId"", dv.""Number"", dv.""Timestamp"";";
				var dbResult = connection.Query<DocumentVersion>(sql, new { DocId = docId, Limit = limit }, tr).ToList();

				tr.Commit();
				return dbResult;
			}
		}
	}
}
