/*
 * Manages client application release records in the ClientApplications table. Id lookup, filtered
 * listing, create, update and soft delete are each handled on a fresh connection. When Create or
 * Update writes a row with Actual status, it first demotes any Actual rows for that device to
 * Active, so the latest such write holds Actual. Delete only changes Status to Deleted, and List
 * hides those rows unless ShowHidden is set.
 */
using System.Data;
using System.Globalization;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.ClientApplications;
using Dapper;

namespace Storage.Server.Dal.Impl.ClientApplications;

public class ClientApplicationsRepository : RepositoryBase, IClientApplicationsRepository
{
    public ClientApplicationsRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// QuerySingle throws when no row matches, so a missing id surfaces as an exception rather than
    /// null.
    /// </summary>
    public Dal.ClientApplications.ClientApplication Get(int id)
    {
        using var connection = GetConnection();

        return connection.QuerySingle<Dal.ClientApplications.ClientApplication>(@"
SELECT [Id], [Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt]
FROM [dbo].[ClientApplications]
WHERE [Id] = @id",
            new { id });
    }

    public IEnumerable<Dal.ClientApplications.ClientApplication> List(ClientApplicationListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each optional condition is added with its own parameter, and the conditions are joined
        // with AND. For example, ShowHidden false and Device "ios" give "WHERE [Status] <>
        // @deletedStatus AND [Device] = @device", while ShowHidden true and no device give no
        // WHERE at all.
        var statusWhere = new List<string>();
        var parameters = new DynamicParameters();
        if (!request.ShowHidden)
        {
            statusWhere.Add("[Status] <> @deletedStatus");
            parameters.Add("@deletedStatus", ClientApplicationStatus.Deleted);
        }

        if (!string.IsNullOrEmpty(request.Device))
        {
            statusWhere.Add("[Device] = @device");
            parameters.Add("@device", request.Device);
        }

        var where = statusWhere.FastAny() ? $"WHERE {string.Join(" AND ", statusWhere)}" : string.Empty;

        using var connection = GetConnection();

        // Only the fixed clause text is formatted into the SQL, and the filter values travel as
        // parameters. Results come newest ReleaseDate first.
        return connection.Query<Dal.ClientApplications.ClientApplication>(string.Format(CultureInfo.InvariantCulture, @"
SELECT [Id], [Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt]
FROM [dbo].[ClientApplications]
{0}
ORDER BY [ReleaseDate] DESC", where),
            parameters);
    }

    public bool Create(Dal.ClientApplications.ClientApplication clientApplication)
    {
        ArgumentNullException.ThrowIfNull(clientApplication);

        using var connection = GetConnection();

        // The demotion and the insert share a connection but no transaction, so a failed insert
        // leaves the earlier Actual rows already demoted.
        if (clientApplication.Status == ClientApplicationStatus.Actual)
        {
            ResetActual(connection, clientApplication.Device);
        }

        // SELECT @@identity returns the last identity value made in this session. It is written
        // back to the caller's object, and a value above zero counts as success. UploadedAt is
        // always set here, not taken from the caller.
        var id = connection.ExecuteScalar<int>(@"
INSERT INTO [dbo].[ClientApplications] ([Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt])
VALUES (@device, @bundleIdentifier, @bundleVersion, @description, @ipaFileId, @status, @releaseDate, @uploadedAt);
SELECT @@identity;",
            new
            {
                device = clientApplication.Device,
                bundleIdentifier = clientApplication.BundleIdentifier,
                bundleVersion = clientApplication.BundleVersion,
                description = clientApplication.Description,
                ipaFileId = clientApplication.IpaFileId,
                status = clientApplication.Status,
                releaseDate = clientApplication.ReleaseDate,
                uploadedAt = DateTime.UtcNow
            });

        clientApplication.Id = id;

        return id > 0;
    }

    public bool Update(Dal.ClientApplications.ClientApplication clientApplication)
    {
        ArgumentNullException.ThrowIfNull(clientApplication);

        using var connection = GetConnection();

        // If the row being updated is itself Actual, it is demoted too, and the UPDATE below then
        // sets its status back.
        if (clientApplication.Status == ClientApplicationStatus.Actual)
        {
            ResetActual(connection, clientApplication.Device);
        }

        // UploadedAt is left unchanged. The result is true when at least one row with this id was
        // updated.
        return connection.Execute(@"
UPDATE [dbo].[ClientApplications]
SET [Device] = @device, [BundleIdentifier] = @bundleIdentifier, [BundleVersion] = @bundleVersion, [Description] = @description, 
[IpaFileId] = @ipaFileId, [Status] = @status, [ReleaseDate] = @releaseDate
WHERE [Id] = @id",
            new
            {
                id = clientApplication.Id,
                device = clientApplication.Device,
                bundleIdentifier = clientApplication.BundleIdentifier,
                bundleVersion = clientApplication.BundleVersion,
                description = clientApplication.Description,
                ipaFileId = clientApplication.IpaFileId,
                status = clientApplication.Status,
                releaseDate = clientApplication.ReleaseDate
            }) > 0;
    }

    public bool Delete(int id)
    {
        using var connection = GetConnection();

        // Soft delete: the row stays in the table with Deleted status, and Get still returns it.
        return connection.Execute(@"UPDATE [dbo].[ClientApplications] SET [Status] = @status WHERE [Id] = @id", new
        {
            id,
            status = ClientApplicationStatus.Deleted
        }) > 0;
    }

    /// <summary>
    /// Demotes every Actual row for the device to Active, on the caller's connection.
    /// </summary>
    private static void ResetActual(IDbConnection connection, string device)
    {
        connection.Execute(@"
UPDATE [dbo].[ClientApplications]
SET [Status] = @activeStatus
WHERE [Device] = @device AND [Status] = @actualStatus",
            new
            {
                device,
                activeStatus = ClientApplicationStatus.Active,
                actualStatus = ClientApplicationStatus.Actual
            });
    }
}
