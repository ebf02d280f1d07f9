/*
 * Stores client application types and their deployed versions in PostgreSQL through Dapper. Each
 * method opens its own connection from the base class and disposes it on return. Type reads share
 * one query that left-joins versions and keeps rows whose version is current or absent. Version
 * reads share a separate column list and append their own WHERE clause. Add and Update write only
 * the type row, and Remove deletes the versions before the type in one batch.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Client application types and their deployed versions, after the SQL Server repository (011).
/// A type is listed with its current version, or with empty version columns when it has none.
/// </summary>
public sealed class ClientApplicationTypesRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
        IClientApplicationTypesRepository
{
    /// <summary>
    /// The IsCurrent IS NULL branch keeps types that have no version row at all. A type whose
    /// versions are all non-current drops out, and a type with several current versions appears
    /// once per such version. The trailing space lets callers append ORDER BY or AND directly.
    /// </summary>
    private const string SelectTypes = @"SELECT ct.""Id"", ct.""Name"", ct.""Title"", ct.""AllowedDeviceType"", ct.""PushCertificateFileName"", ct.""PushCertificatePassword"",
        ctv.""Version"", ctv.""DistributiveServerUrl"", ctv.""DeployDate""
        FROM public.""ClientApplicationTypes"" AS ct
        LEFT OUTER JOIN public.""ClientApplicationTypeVersions"" AS ctv ON ctv.""ApplicationTypeId"" = ct.""Id""
        WHERE (ctv.""IsCurrent"" = TRUE OR ctv.""IsCurrent"" IS NULL) ";

    /// <summary>
    /// ApplicationTypeId and IsCurrent are not selected, so callers filter on them in the appended
    /// WHERE clause. The trailing space keeps that clause separate.
    /// </summary>
    private const string SelectVersions = @"SELECT ""Id"", ""Version"", ""DistributiveServerUrl"", ""DeployDate"" FROM public.""ClientApplicationTypeVersions"" ";

    /// <summary>
    /// Stores the type and writes the new id into it.
    /// </summary>
    public ClientApplicationType Add(long userId, ClientApplicationType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        using var db = GetConnection();
        // RETURNING "Id" makes ExecuteScalar yield the generated key. AllowedDeviceType is cast to
        // int? so it is sent as an integer, or as null when unset.
        type.Id = db.ExecuteScalar<long>(@"INSERT INTO public.""ClientApplicationTypes"" (""Name"", ""Title"", ""AllowedDeviceType"", ""PushCertificateFileName"", ""PushCertificatePassword"")
            VALUES (:Name, :Title, :AllowedDeviceType, :PushCertificateFileName, :PushCertificatePassword) RETURNING ""Id""",
            new { type.Name, type.Title, AllowedDeviceType = (int?)type.AllowedDeviceType, type.PushCertificateFileName, type.PushCertificatePassword });
        return type;
    }

    public IEnumerable<ClientApplicationType> GetTypes()
    {
        using var db = GetConnection();
        // ToList materializes the rows before the connection is disposed at return.
        return db.Query<ClientApplicationType>(SelectTypes + @"ORDER BY ct.""Name""", commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// The lookup matches on the name derived from the id, so the type id must map to a
    /// registered name.
    /// </summary>
    public ClientApplicationType Get(long userId, long typeId)
    {
        using var db = GetConnection();
        // The filter is on ct."Name", not ct."Id". FirstOrDefault takes the first joined row and
        // yields null when no type has that name.
        return db.Query<ClientApplicationType>(SelectTypes + @"AND ct.""Name"" = :name", new { name = typeId.GetAppTypeName() }, commandType: CommandType.Text)
            .FirstOrDefault();
    }

    public ClientApplicationType Update(long userId, ClientApplicationType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        using var db = GetConnection();
        // The affected-row count is ignored, so an Id with no matching row changes nothing and the
        // same object is still returned.
        db.Execute(@"UPDATE public.""ClientApplicationTypes"" SET ""Name"" = :Name, ""Title"" = :Title, ""AllowedDeviceType"" = :AllowedDeviceType,
            ""PushCertificateFileName"" = :PushCertificateFileName, ""PushCertificatePassword"" = :PushCertificatePassword WHERE ""Id"" = :Id",
            new { type.Id, type.Name, type.Title, AllowedDeviceType = (int?)type.AllowedDeviceType, type.PushCertificateFileName, type.PushCertificatePassword });
        return type;
    }

    /// <summary>
    /// Versions go before the type row, which they point at.
    /// </summary>
    public void Remove(long userId, long clientApplicationTypeId)
    {
        using var db = GetConnection();
        db.Execute(@"DELETE FROM public.""ClientApplicationTypeVersions"" WHERE ""ApplicationTypeId"" = :clientApplicationTypeId;
            DELETE FROM public.""ClientApplicationTypes"" WHERE ""Id"" = :clientApplicationTypeId;", new { clientApplicationTypeId });
    }

    public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
    {
        using var db = GetConnection();
        return db.Query<ClientApplicationTypeVersion>(SelectVersions + @"WHERE ""ApplicationTypeId"" = :appTypeId", new { appTypeId }).ToList();
    }

    /// <summary>
    /// The newest of the versions flagged as current.
    /// </summary>
    public ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId)
    {
        using var db = GetConnection();
        // Among several current versions, the highest Id wins. Yields null when none is flagged
        // current.
        return db.QueryFirstOrDefault<ClientApplicationTypeVersion>(SelectVersions + @"WHERE ""ApplicationTypeId"" = :appTypeId AND ""IsCurrent"" = TRUE ORDER BY ""Id"" DESC LIMIT 1", new { appTypeId });
    }

    public ClientApplicationTypeVersion GetVersionById(long userId, long versionId)
    {
        using var db = GetConnection();
        // Yields null when no version has that Id.
        return db.QueryFirstOrDefault<ClientApplicationTypeVersion>(SelectVersions + @"WHERE ""Id"" = :versionId", new { versionId });
    }
}
