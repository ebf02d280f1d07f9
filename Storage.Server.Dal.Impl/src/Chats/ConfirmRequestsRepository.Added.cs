using Dapper;

namespace Storage.Server.Dal.Impl.Chats
{
    public sealed partial class ConfirmRequestsRepository
    {
        /// <summary>
        /// Adds the address to the white list unless it is there already.
        /// </summary>
        public void AddIpWhiteList(string ip)
        {
            const string sql = @"INSERT INTO [dbo].[IpWhiteList] ([Ip])
								SELECT @ip
								WHERE NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[IpWhiteList] iwl WHERE iwl.[Ip]=@ip)";

            using (var connection = GetConnection())
            {
                connection.Execute(sql, new { ip });
            }
        }

        /// <summary>
        /// True when the address is in the white list.
        /// </summary>
        public bool IsIpInWhiteList(string ip)
        {
            const string sql = @"SELECT TOP 1 1 FROM [dbo].[IpWhiteList] iwl with(nolock) WHERE iwl.[Ip]=@ip";

            using (var connection = GetConnection())
            {
                return connection.Query<int>(sql, new { ip }).Any();
            }
        }
    }
}
