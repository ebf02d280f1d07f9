/*
 * Reads document versions and renames them in PostgreSQL through Dapper. It also keeps per-user
 * request ids so that a repeated rename can be recognised. Version reads share one column list and
 * join, and they only consider rows whose RevisionId is null. SetName runs its update, the request
 * record and the re-read of the version in one transaction, so the new name and its request row
 * commit together or not at all. Request rows can also be added alone, looked up, and deleted in
 * batches by age.
 */
using Dapper;
using Npgsql;
using Storage.Dal.Postgre.Impl.Helpers;
using System.Data;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class DocumentVersionRepository : RepositoryBase, IDocumentVersionRepository
{
    /// <summary>
    /// Aliases shape each row for DocumentVersion: DocumentId becomes Id, Timestamp becomes Date,
    /// the document's own FileId becomes CurrentFileId, and a null Source reads as 0. Size and
    /// OwnerId come from the Files row of the version's file.
    /// </summary>
    private const string VersionColumns =
        "dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", " +
        "dv.\"ChangesFileId\", f.\"Size\", dv.\"Timestamp\" AS \"Date\", " +
        "f.\"OwnerId\", doc.\"FileId\" AS \"CurrentFileId\", dv.\"RevisionId\", dv.\"Name\", " +
        "COALESCE(dv.\"Source\", 0::smallint) AS \"Source\", dv.\"AuthorId\", dv.\"RestoredFrom\", " +
        "dv.\"MetadataRevision\" ";

    /// <summary>
    /// The inner joins drop any version whose document row or file row is missing, so such a
    /// version is never returned.
    /// </summary>
    private const string VersionFrom =
        "FROM public.\"DocumentVersions\" AS dv " +
        "INNER JOIN public.\"Documents\" AS doc ON doc.\"Id\" = dv.\"DocumentId\" " +
        "INNER JOIN public.\"Files\" AS f ON f.\"Id\" = dv.\"FileId\" ";

    public DocumentVersionRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Keyset paging, newest first. A null AfterTimestamp gives the first page; otherwise the page
    /// holds the rows after the (timestamp, file id) cursor in descending order.
    /// </summary>
    public IReadOnlyList<DocumentVersion> GetPage(DocumentVersionPageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The CAST lets PostgreSQL type the parameter when it is null. The row comparison is
        // lexicographic and matches the ORDER BY. For a cursor of (T, 500), the rows (T, 499) and
        // anything older than T qualify, while (T, 500) and anything newer do not.
        const string sql =
            "SELECT " + VersionColumns +
            VersionFrom +
            "WHERE dv.\"DocumentId\" = :documentId " +
            "AND dv.\"RevisionId\" IS NULL " +
            "AND (CAST(:afterTimestamp AS timestamp) IS NULL " +
                "OR (dv.\"Timestamp\", dv.\"FileId\") < " +
                   "(:afterTimestamp, :afterFileId)) " +
            "ORDER BY dv.\"Timestamp\" DESC, dv.\"FileId\" DESC " +
            "LIMIT :count";

        using IDbConnection connection = GetConnection();
        // When a timestamp is given without a file id, the cursor file id becomes long.MaxValue.
        // Every row at exactly that timestamp is then still included, except one whose FileId is
        // long.MaxValue.
        return connection.Query<DocumentVersion>(sql, new
        {
            documentId = request.DocumentId,
            afterTimestamp = request.AfterTimestamp,
            afterFileId = request.AfterFileId ?? long.MaxValue,
            count = request.Count
        }).ToList();
    }

    /// <summary>
    /// Opens its own connection, so it sees only committed data. Returns null when no current
    /// version matches.
    /// </summary>
    public DocumentVersion GetByFileId(long documentId, long fileId)
    {
        using IDbConnection connection = GetConnection();
        return SelectVersion(connection, transaction: null, documentId, fileId);
    }

    public DocumentVersionNameResult SetName(DocumentVersionNameUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        using IDbConnection connection = GetConnection();
        using IDbTransaction transaction = connection.BeginTransaction();
        int? metadataRevision;
        try
        {
            // The update raises MetadataRevision only when the stored value equals
            // ExpectedRevision, and it returns the new value. It returns null when the version is
            // missing, has a RevisionId, or holds another revision. For example, expected 3 with
            // stored 3 gives 4, while stored 4 gives null.
            metadataRevision = connection.QuerySingleOrDefault<int?>(
                "UPDATE public.\"DocumentVersions\" " +
                "SET \"Name\" = :name, \"MetadataRevision\" = \"MetadataRevision\" + 1 " +
                "WHERE \"DocumentId\" = :documentId " +
                "AND \"FileId\" = :fileId " +
                "AND \"RevisionId\" IS NULL " +
                "AND \"MetadataRevision\" = :expectedRevision " +
                "RETURNING \"MetadataRevision\"",
                new
                {
                    name = update.Name,
                    documentId = update.DocumentId,
                    fileId = update.FileId,
                    expectedRevision = update.ExpectedRevision
                },
                transaction);
        }
        catch (PostgresException exception) when (exception.SqlState == "23505")
        {
            // SQLSTATE 23505 is PostgreSQL's unique-violation code. The rename is undone and
            // reported as Conflict, together with the version re-read on a fresh connection.
            transaction.Rollback();
            return CreateNameResult(DocumentVersionNameStatus.Conflict, update);
        }

        if (metadataRevision is null)
        {
            transaction.Rollback();
            // If a stored request exists for this user and request id, the rename was already
            // applied, which explains the revision mismatch. It is reported as DuplicateRequest
            // rather than as a concurrent change.
            if (!string.IsNullOrEmpty(update.RequestId) &&
                GetRequest(update.UserId, update.RequestId) is not null)
            {
                return CreateNameResult(DocumentVersionNameStatus.DuplicateRequest, update);
            }

            // Otherwise a missing version gives NotFound, and an existing one gives
            // UpdatedExternally along with its current state.
            DocumentVersion current = GetByFileId(update.DocumentId, update.FileId);
            return new DocumentVersionNameResult
            {
                Status = current is null ? DocumentVersionNameStatus.NotFound : DocumentVersionNameStatus.UpdatedExternally,
                Version = current
            };
        }

        // The request id is recorded in the same transaction. If another call stored it first, the
        // insert affects no row and this rename is rolled back, so a request id applies at most
        // one rename.
        if (!string.IsNullOrEmpty(update.RequestId) &&
            !InsertRequest(connection, transaction, CreateNameRequest(update, metadataRevision.Value)))
        {
            transaction.Rollback();
            return CreateNameResult(DocumentVersionNameStatus.DuplicateRequest, update);
        }

        // Reading inside the transaction means the returned version already shows the new name and
        // revision.
        DocumentVersion version = SelectVersion(connection, transaction, update.DocumentId, update.FileId);
        transaction.Commit();
        return new DocumentVersionNameResult
        {
            Status = DocumentVersionNameStatus.Updated,
            Version = version
        };
    }

    public DocumentVersionRequest GetRequest(long userId, string requestId)
    {
        const string sql =
            "SELECT \"UserId\", \"RequestId\", \"DocumentId\", \"Operation\", " +
            "\"ResultFileId\", \"MetadataRevision\", \"CreatedAt\" " +
            "FROM public.\"DocumentVersionRequests\" " +
            "WHERE \"UserId\" = :userId AND \"RequestId\" = :requestId";

        using IDbConnection connection = GetConnection();
        return connection.QuerySingleOrDefault<DocumentVersionRequest>(sql, new { userId, requestId });
    }

    public bool TryAddRequest(DocumentVersionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using IDbConnection connection = GetConnection();
        // Returns false, without an error, when the same user and request id already exist.
        return InsertRequest(connection, transaction: null, request);
    }

    /// <summary>
    /// Deletes at most batchSize requests created before the cutoff and returns how many were
    /// removed. PostgreSQL DELETE has no LIMIT, so the rows are picked by ctid in a limited
    /// subquery. Repeated calls remove the rest.
    /// </summary>
    public int DeleteExpiredRequests(DateTime before, int batchSize)
    {
        const string sql =
            "DELETE FROM public.\"DocumentVersionRequests\" " +
            "WHERE ctid IN (" +
                "SELECT ctid FROM public.\"DocumentVersionRequests\" " +
                "WHERE \"CreatedAt\" < :before LIMIT :batchSize)";

        using IDbConnection connection = GetConnection();
        return connection.Execute(sql, new { before, batchSize });
    }

    /// <summary>
    /// True only when the Versions table holds a row with that Path.
    /// </summary>
    public bool IsCleanupAllowed()
    {
        const string sql =
            "SELECT EXISTS (SELECT 1 FROM public.\"Versions\" " +
            "WHERE \"Path\" = '031_InitVersionCleanupAllowed')";

        using IDbConnection connection = GetConnection();
        return connection.ExecuteScalar<bool>(sql);
    }

    private static DocumentVersion SelectVersion(
        IDbConnection connection,
        IDbTransaction? transaction,
        long documentId,
        long fileId)
    {
        const string sql =
            "SELECT " + VersionColumns +
            VersionFrom +
            "WHERE dv.\"DocumentId\" = :documentId " +
            "AND dv.\"FileId\" = :fileId " +
            "AND dv.\"RevisionId\" IS NULL";

        return connection.QuerySingleOrDefault<DocumentVersion>(sql, new
        {
            documentId,
            fileId
        }, transaction);
    }

    /// <summary>
    /// ON CONFLICT on (UserId, RequestId) makes a duplicate insert affect zero rows, so the result
    /// is true only when a new row is written. CreatedAt is not supplied and is left to the table.
    /// </summary>
    private static bool InsertRequest(
        IDbConnection connection,
        IDbTransaction? transaction,
        DocumentVersionRequest request)
    {
        const string sql =
            "INSERT INTO public.\"DocumentVersionRequests\" " +
            "(\"UserId\", \"RequestId\", \"DocumentId\", \"Operation\", " +
            "\"ResultFileId\", \"MetadataRevision\") " +
            "VALUES (:UserId, :RequestId, :DocumentId, :Operation, " +
            ":ResultFileId, :MetadataRevision) " +
            "ON CONFLICT (\"UserId\", \"RequestId\") DO NOTHING";

        return connection.Execute(sql, new
        {
            UserId = request.UserId,
            RequestId = request.RequestId,
            DocumentId = request.DocumentId,
            Operation = (short)request.Operation,
            ResultFileId = request.ResultFileId,
            MetadataRevision = request.MetadataRevision
        }, transaction) == 1;
    }

    /// <summary>
    /// The request row stores the revision the rename produced, and the version's file id as its
    /// result.
    /// </summary>
    private static DocumentVersionRequest CreateNameRequest(
        DocumentVersionNameUpdate update,
        int metadataRevision)
    {
        return new DocumentVersionRequest
        {
            UserId = update.UserId,
            RequestId = update.RequestId,
            DocumentId = update.DocumentId,
            Operation = DocumentVersionOperation.SetName,
            ResultFileId = update.FileId,
            MetadataRevision = metadataRevision
        };
    }

    /// <summary>
    /// Re-reads through GetByFileId on a new connection, so after a rollback it shows the committed
    /// state, or null.
    /// </summary>
    private DocumentVersionNameResult CreateNameResult(
        DocumentVersionNameStatus status,
        DocumentVersionNameUpdate update)
    {
        return new DocumentVersionNameResult
        {
            Status = status,
            Version = GetByFileId(update.DocumentId, update.FileId)
        };
    }
}
