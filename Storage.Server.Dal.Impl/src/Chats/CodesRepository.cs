/*
 * Stores check codes in the CheckCodes table and looks them up by device id and login. Save adds a
 * new row on every call, so repeated saves for the same pair pile up. GetByDevice returns the
 * newest code for the pair from the last day, or null. Each method opens its own connection from
 * the base class and disposes it.
 */
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed partial class CodesRepository : RepositoryBase, ICodesRepository
    {        
        public CodesRepository()
            :base(ConstsRepositories.StorageServerConnection)
        {            
        }

        public void Save(string deviceId, string login, string code)
        {
            const string query = @"INSERT INTO [dbo].[CheckCodes]
           ([DeviceUid],[login],[Code]
           ) VALUES(@deviceId,@login,@code)";

            using (var connection = GetConnection())
            {
                var parameters = new DynamicParameters();

                parameters.Add("@deviceId", deviceId);
                parameters.Add("@login", login);
                parameters.Add("@code", code);

                connection.Execute(query, parameters);
            }
        }

        public string GetByDevice(string deviceId, string login)
        {
            const string query = @"SELECT  [Code] FROM [dbo].[CheckCodes] with(nolock) 
						   where [DeviceUid]=@deviceId and [login]=@login and Timestamp>@date order by id desc";

            using (var connection = GetConnection())
            {
                var parameters = new DynamicParameters();

                parameters.Add("@deviceId", deviceId);
                parameters.Add("@login", login);
                // The one-day cutoff uses this process's UTC clock, but Save never writes
                // Timestamp, so that column's value comes from the table itself.
                parameters.Add("@date", DateTime.UtcNow.AddDays(-1));

                // Because rows are ordered by id descending, FirstOrDefault picks the most
                // recently inserted code; with no match the result is null.
                return connection.Query<string>(query, parameters)
                    .FirstOrDefault();
            }
        }
    }
}
