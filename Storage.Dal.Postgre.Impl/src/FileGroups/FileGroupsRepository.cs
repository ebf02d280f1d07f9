/*
 * Reads and writes rows of the PostgreSQL table "FileGroups" through Dapper, opening a fresh
 * connection from the base class for each call and disposing it before returning. Deletion is
 * soft: Delete only sets "IsDeleted", and every read filters such rows out. Add and Update take
 * the entity and return the same instance, with Add filling in the generated Id. GetList returns
 * groups shared by all customers, where "CustomerId" is NULL, together with groups of any listed
 * customers.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.FileGroups;
using Storage.Server.Dal.FileGroups.Entities;

namespace Storage.Dal.Postgre.Impl.FileGroups;

public sealed class FileGroupsRepository : RepositoryBase, IFileGroupsRepository
{
    private const string Select = """
        SELECT "Id", "CustomerId", "Name", "IsSystem", "CreatedAt", "CreatedBy", "UpdatedAt", "UpdatedBy", "IsDeleted", "IncludeFilesMask", "ExcludeFilesMask", "MimeTypeCheck" FROM public."FileGroups"
        """;

    public FileGroupsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Inserts every column except Id; RETURNING gives back the generated key, which is written
    /// onto the passed object before that same object is returned.
    /// </summary>
    public FileGroup Add(FileGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        using IDbConnection connection = GetConnection();
        group.Id = connection.QueryFirst<long>(
            """INSERT INTO public."FileGroups" ("CustomerId","Name","IsSystem","CreatedAt","CreatedBy","UpdatedAt","UpdatedBy","IsDeleted","IncludeFilesMask","ExcludeFilesMask","MimeTypeCheck") VALUES(:CustomerId,:Name,:IsSystem,:CreatedAt,:CreatedBy,:UpdatedAt,:UpdatedBy,:IsDeleted,:IncludeFilesMask,:ExcludeFilesMask,:MimeTypeCheck) RETURNING "Id" """,
            new { group.CustomerId, group.Name, group.IsSystem, group.CreatedAt, group.CreatedBy, group.UpdatedAt, group.UpdatedBy, group.IsDeleted, group.IncludeFilesMask, group.ExcludeFilesMask, group.MimeTypeCheck },
            commandType: CommandType.Text);
        return group;
    }

    /// <summary>
    /// Only the name, both masks, the MIME check flag and the update stamp are written; CustomerId,
    /// IsSystem, creation fields and IsDeleted keep their stored values. The affected-row count is
    /// ignored, so an unknown Id changes nothing and raises no error.
    /// </summary>
    public FileGroup Update(FileGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        using IDbConnection connection = GetConnection();
        connection.Execute(
            """UPDATE public."FileGroups" SET "Name" = :Name, "IncludeFilesMask" = :IncludeFilesMask, "ExcludeFilesMask" = :ExcludeFilesMask, "MimeTypeCheck" = :MimeTypeCheck, "UpdatedAt" = :UpdatedAt, "UpdatedBy" = :UpdatedBy WHERE "Id" = :Id""",
            new { group.Name, group.IncludeFilesMask, group.ExcludeFilesMask, group.MimeTypeCheck, group.UpdatedAt, group.UpdatedBy, group.Id },
            commandType: CommandType.Text);
        return group;
    }

    public void Delete(long id, long? updatedBy)
    {
        using IDbConnection connection = GetConnection();
        // Marks the row deleted rather than removing it, stamping the current UTC time and the
        // caller; deleted rows vanish from Get, GetList and GetByIds.
        connection.Execute(
            """UPDATE public."FileGroups" SET "IsDeleted" = TRUE, "UpdatedAt" = :UpdatedAt, "UpdatedBy" = :UpdatedBy WHERE "Id" = :Id""",
            new { Id = id, UpdatedAt = DateTime.UtcNow, UpdatedBy = updatedBy },
            commandType: CommandType.Text);
    }

    public FileGroup Get(long id)
    {
        const string sql = """
            SELECT "Id", "CustomerId", "Name", "IsSystem", "CreatedAt", "CreatedBy", "UpdatedAt", "UpdatedBy", "IsDeleted", "IncludeFilesMask", "ExcludeFilesMask", "MimeTypeCheck" FROM public."FileGroups" WHERE "Id" = :id AND "IsDeleted" = FALSE
            """;
        using IDbConnection connection = GetConnection();
        // Returns null when the Id is unknown or the row is soft-deleted.
        return connection.Query<FileGroup>(sql, new { id }, commandType: CommandType.Text).FirstOrDefault();
    }

    public IEnumerable<FileGroup> GetList(List<int> customerIds)
    {
        using IDbConnection connection = GetConnection();
        // Example: customerIds [3, 7] yields shared groups plus groups of customers 3 and 7; an
        // empty list yields only shared groups. In both cases system groups come first, then the
        // rest by name.
        if (customerIds.FastAny())
        {
            const string sqlWithCustomer = """
                SELECT "Id", "CustomerId", "Name", "IsSystem", "CreatedAt", "CreatedBy", "UpdatedAt", "UpdatedBy", "IsDeleted", "IncludeFilesMask", "ExcludeFilesMask", "MimeTypeCheck" FROM public."FileGroups" WHERE "IsDeleted" = FALSE AND ("CustomerId" IS NULL OR "CustomerId" = ANY(:customerIds)) ORDER BY "IsSystem" DESC, "Name" 
                """;
            // Dapper buffers rows by default, so the sequence is fully read before the using block
            // disposes the connection.
            return connection.Query<FileGroup>(sqlWithCustomer, new { customerIds }, commandType: CommandType.Text);
        }
        const string sqlNoCustomer = """
            SELECT "Id", "CustomerId", "Name", "IsSystem", "CreatedAt", "CreatedBy", "UpdatedAt", "UpdatedBy", "IsDeleted", "IncludeFilesMask", "ExcludeFilesMask", "MimeTypeCheck" FROM public."FileGroups" WHERE "IsDeleted" = FALSE AND "CustomerId" IS NULL ORDER BY "IsSystem" DESC, "Name" 
            """;
        return connection.Query<FileGroup>(sqlNoCustomer, commandType: CommandType.Text);
    }

    public IEnumerable<FileGroup> GetByIds(List<long> ids)
    {
        // An empty id list returns an empty list without opening a connection.
        if (!ids.FastAny()) return new List<FileGroup>(0);
        const string sql = """
            SELECT "Id", "CustomerId", "Name", "IsSystem", "CreatedAt", "CreatedBy", "UpdatedAt", "UpdatedBy", "IsDeleted", "IncludeFilesMask", "ExcludeFilesMask", "MimeTypeCheck" FROM public."FileGroups" WHERE "Id" = ANY(:ids) AND "IsDeleted" = FALSE
            """;
        using IDbConnection connection = GetConnection();
        // Unknown or soft-deleted ids are left out, so the result can be shorter than the input.
        return connection.Query<FileGroup>(sql, new { ids }, commandType: CommandType.Text);
    }
}
