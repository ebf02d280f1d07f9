using Dapper;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed partial class CodesRepository
    {
        /// <summary>
        /// Returns the newest code of the last day and counts one attempt on it, or null when there
        /// is no such code, that code has reached maxAttempts, or the attempts of the login on every
        /// device in the last day have reached maxLoginAttempts.
        /// </summary>
        public string UseAttempt(string deviceId, string login, int maxAttempts, int maxLoginAttempts)
        {
            // UPDLOCK on the target row keeps two calls from passing the per-code limit on the same
            // attempt count.
            const string query = @"WITH target AS (
									SELECT TOP 1 c.*
									FROM [dbo].[CheckCodes] c WITH (UPDLOCK, ROWLOCK)
									WHERE c.[DeviceUid]=@deviceId AND c.[login]=@login AND c.[Timestamp]>@date
									ORDER BY c.[Timestamp] DESC)
								UPDATE target
								SET [Attempts] = [Attempts] + 1
								OUTPUT INSERTED.[Code]
								WHERE [Attempts] < @maxAttempts
								  AND (SELECT ISNULL(SUM(a.[Attempts]), 0) FROM [dbo].[CheckCodes] a WHERE a.[login]=@login AND a.[Timestamp]>@date) < @maxLoginAttempts";

            using (var connection = GetConnection())
            {
                var parameters = new DynamicParameters();

                parameters.Add("@deviceId", deviceId);
                parameters.Add("@login", login);
                parameters.Add("@date", DateTime.UtcNow.AddDays(-1));
                parameters.Add("@maxAttempts", maxAttempts);
                parameters.Add("@maxLoginAttempts", maxLoginAttempts);

                return connection.Query<string>(query, parameters).FirstOrDefault();
            }
        }
    }
}
