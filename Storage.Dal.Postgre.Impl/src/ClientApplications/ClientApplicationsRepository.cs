/*
 * Keeps ClientApplications rows, which hold app builds per Device with bundle data, an IPA file
 * id, a status and a release date. When Create or Update writes a row with status Actual,
 * ResetActual first demotes that device's existing Actual rows to Active on the same connection,
 * so the written row becomes the device's Actual one. Delete is soft: it sets Status to Deleted,
 * and List omits those rows unless ShowHidden is set.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.ClientApplications;

namespace Storage.Dal.Postgre.Impl.ClientApplications;

public sealed class ClientApplicationsRepository
    : RepositoryBase, IClientApplicationsRepository
{
    public ClientApplicationsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public ClientApplication Get(int id)
    {
        using (var connection = GetConnection())
        {
            // Dapper's QuerySingle throws when no row, or more than one row, has this id.
            return connection.QuerySingle<ClientApplication>(
"""
SELECT "Id", "Device", "BundleIdentifier", "BundleVersion", "Description", 
"IpaFileId", "Status", "ReleaseDate", "UploadedAt" FROM public."ClientApplications"
WHERE "Id" = @id;
""",
                new { id });
        }
    }

    public IEnumerable<ClientApplication> List(ClientApplicationListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each optional filter adds one condition plus its named parameter. With ShowHidden false
        // and Device "ios", the clause becomes WHERE "Status" <> @deletedStatus AND "Device" =
        // @device. With neither filter, it is empty and every row is listed.
        var where = new List<string>();
        var parameters = new DynamicParameters();
        if (!request.ShowHidden)
        {
            where.Add($"\"Status\" <> @deletedStatus");
            parameters.Add("@deletedStatus", ClientApplicationStatus.Deleted);
        }
        
        if (!string.IsNullOrEmpty(request.Device))
        {
            where.Add($"\"Device\" = @device");
            parameters.Add("@device", request.Device);
        }

        var whereStr = where.FastAny() ? "WHERE " + string.Join(" AND ", where) : string.Empty;
        // Only the assembled clause text is formatted into the statement, while the values travel
        // as parameters. Results come newest release first.
        var sql = string.Format(System.Globalization.CultureInfo.InvariantCulture,
"""
SELECT "Id", "Device", "BundleIdentifier", "BundleVersion", "Description", 
"IpaFileId", "Status", "ReleaseDate", "UploadedAt" FROM public."ClientApplications"
{0} ORDER BY "ReleaseDate" DESC;
""",
            whereStr);

        using (var connection = GetConnection())
        {
            return connection.Query<ClientApplication>(sql, parameters);
        }
    }

    public bool Create(ClientApplication clientApplication)
    {
        ArgumentNullException.ThrowIfNull(clientApplication);

        using (var connection = GetConnection())
        {
            if (clientApplication.Status == ClientApplicationStatus.Actual)
            {
                // This runs before the insert, so the new row is the only Actual one for the
                // device among those rows.
                ResetActual(connection, clientApplication.Device);
            }

            // RETURNING "Id" yields the generated key. UploadedAt is stamped with the current UTC
            // time, and any value on the input is ignored.
            int result = connection.ExecuteScalar<int>(
"""
INSERT INTO public."ClientApplications" ("Device", "BundleIdentifier", "BundleVersion", "Description", 
"IpaFileId", "Status", "ReleaseDate", "UploadedAt")
VALUES (@device, @bundleIdentifier, @bundleVersion, @description, @ipaFileId, @status, @releaseDate, @uploadedAt)
RETURNING "Id";
""",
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

            // The generated key is written back onto the caller's object.
            clientApplication.Id = result;

            return result > 0;
        }
    }

    public bool Update(ClientApplication clientApplication)
    {
        ArgumentNullException.ThrowIfNull(clientApplication);

        using (var connection = GetConnection())
        {
            if (clientApplication.Status == ClientApplicationStatus.Actual)
            {
                // The demotion also catches this row if it is already Actual; the update below
                // then sets it back to Actual.
                ResetActual(connection, clientApplication.Device);
            }

            // UploadedAt is left unchanged. The affected-row count is 0 when no row has this Id,
            // so the method returns false.
            int result = connection.Execute(
"""
UPDATE public."ClientApplications" 
SET "Device" = @device, 
"BundleIdentifier" = @bundleIdentifier, 
"BundleVersion" = @bundleVersion, 
"Description" = @description, 
"IpaFileId" = @ipaFileId, 
"Status" = @status, 
"ReleaseDate" = @releaseDate 
WHERE "Id" = @id;
""",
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
                });

            return result > 0;
        }
    }

    public bool Delete(int id)
    {
        using (var connection = GetConnection())
        {
            const string sql = 
"""
UPDATE public."ClientApplications" SET "Status" = @status WHERE "Id" = @id;
""";

            // Soft delete: the row stays, and false means no row had this id.
            var result = connection.Execute(sql, new { id, status = ClientApplicationStatus.Deleted });

            return result > 0;
        }
    }

    private static void ResetActual(System.Data.IDbConnection connection, string device)
    {
        // Turns every Actual row of the given device into Active and leaves other devices
        // untouched.
        connection.Execute(
"""
UPDATE public."ClientApplications" 
SET "Status" = @activeStatus 
WHERE "Device" = @device 
AND "Status" = @actualStatus;
""",
            new 
            { 
                device = device, 
                activeStatus = ClientApplicationStatus.Active,
                actualStatus = ClientApplicationStatus.Actual
            }
        );
    }
}
