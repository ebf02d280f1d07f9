/*
 * Reads and writes client records in the AuthClients table and authorization codes in the
 * AuthorizationCode table through Dapper, using PostgreSQL named parameters written as :name. Each
 * method opens its own connection from GetConnection and disposes it before returning, so calls
 * share no state. Client lookups append a WHERE clause to the shared Select column list, and code
 * lookups append one to SelectCode. Codes are stored by SaveCode, read by GetCode and removed by
 * DeleteCode.
 */
using System;
using System.Linq;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal;
using Dapper;

namespace Storage.Dal.Postgre.Impl.Auth
{
    public class ClientsRepository : RepositoryBase, IClientsRepository
    {
        /// <summary>
        /// The column names match AuthClient properties, which Dapper maps by name, and the
        /// trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private const string Select = "SELECT a.\"Id\",a.\"Name\",a.\"ClientId\",a.\"ClientSecret\",a.\"ValidRedirectUrisJson\",a.\"ApplicationKey\",a.\"Timestamp\" FROM public.\"AuthClients\" a ";
        /// <summary>
        /// Unlike Select this has no trailing space, so GetCode supplies the leading space before
        /// its WHERE.
        /// </summary>
        private const string SelectCode = "SELECT ac.\"Id\",ac.\"Code\",ac.\"ClientId\",ac.\"UserId\",ac.\"Timestamp\" FROM public.\"AuthorizationCode\" ac";
        /// <summary>
        /// The connection key ConstsRepositories.StorageServerConnection is passed to the base
        /// class along with the provider.
        /// </summary>
        public ClientsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        public AuthClient GetByClientId(string clientId)
        {
            using (var connection = GetConnection())
            {
                // Returns null when no row matches; LIMIT 1 keeps the result to one row even if a
                // ClientId value appears more than once.
                return connection.QueryFirstOrDefault<AuthClient>($"{Select} WHERE a.\"ClientId\" = :clientId LIMIT 1", new { clientId });
            }
        }

        /// <summary>
        /// The row is matched by ApplicationKey, so Id and Timestamp are not written; the same
        /// object comes back whether zero or several rows changed, because no result is read.
        /// </summary>
        public AuthClient UpdateClientByApplicationKey(AuthClient client)
        {
            //language=postgresql
            const string update = @"UPDATE public.""AuthClients"" SET ""Name"" = :Name, ""ClientId"" = :ClientId, ""ClientSecret"" = :ClientSecret, ""ValidRedirectUrisJson"" = :ValidRedirectUrisJson WHERE ""ApplicationKey"" = :ApplicationKey;";
            if (client == null) throw new ArgumentNullException(nameof(client));
            using (var connection = GetConnection())
            {
                connection.ExecuteScalar(update, new { client.Name, client.ClientId, client.ClientSecret, client.ValidRedirectUrisJson, client.ApplicationKey });
                return client;
            }
        }

        /// <summary>
        /// Keyed by Id instead, which also lets ApplicationKey itself be rewritten.
        /// </summary>
        public AuthClient UpdateClientById(AuthClient client)
        {
            //language=postgresql
            const string update = @"UPDATE public.""AuthClients"" SET ""Name"" = :Name, ""ClientId"" = :ClientId, ""ClientSecret"" = :ClientSecret, ""ValidRedirectUrisJson"" = :ValidRedirectUrisJson, ""ApplicationKey"" = :ApplicationKey WHERE ""Id"" = :Id;";
            if (client == null) throw new ArgumentNullException(nameof(client));
            using (var connection = GetConnection())
            {
                connection.ExecuteScalar(update, new { client.Id, client.Name, client.ClientId, client.ClientSecret, client.ValidRedirectUrisJson, client.ApplicationKey });
                return client;
            }
        }

        /// <summary>
        /// INSERT ... SELECT ... WHERE NOT EXISTS skips the insert when a row with the same Code
        /// already exists, so saving code "x" twice leaves one row; the parameters are bound from
        /// the properties of code, and Id and Timestamp are not written.
        /// </summary>
        public void SaveCode(AuthorizationCode code)
        {
            using (var connection = GetConnection())
            {
                //language=postgresql
                const string insert = @"INSERT INTO public.""AuthorizationCode""(""Code"",""ClientId"",""UserId"") SELECT :code, :clientId, :userId WHERE NOT EXISTS( SELECT ""Id"" FROM public.""AuthorizationCode"" WHERE ""Code"" = :code LIMIT 1) ";

                connection.Execute(insert, code);
            }
        }



        /// <summary>
        /// Returns null when no row has this Code.
        /// </summary>
        public AuthorizationCode GetCode(string code)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<AuthorizationCode>($"{SelectCode} WHERE ac.\"Code\" = :code LIMIT 1", new { code });
            }


        }


        /// <summary>
        /// RETURNING "Id" comes back through ExecuteScalar&lt;long&gt; and is written onto the
        /// passed object, which is then returned; Timestamp is not read back.
        /// </summary>
        public AuthClient AddClient(AuthClient client)
        {
            //language=postgresql
            const string insert = @"INSERT INTO public.""AuthClients""(""Name"", ""ClientId"", ""ClientSecret"", ""ValidRedirectUrisJson"", ""ApplicationKey"") VALUES(:Name, :ClientId, :ClientSecret, :ValidRedirectUrisJson, :ApplicationKey) RETURNING ""Id"";";
            if (client == null) throw new ArgumentNullException(nameof(client));
            using (var connection = GetConnection())
            {
                client.Id = connection.ExecuteScalar<long>(insert,
                    new { client.Name, client.ClientId, client.ClientSecret, client.ValidRedirectUrisJson, client.ApplicationKey });
            }

            return client;
        }

        /// <summary>
        /// Removes every row with this Code value and raises no error when none match.
        /// </summary>
        public void DeleteCode(string code)
        {
            using (var connection = GetConnection())
            {
                connection.Execute("DELETE FROM public.\"AuthorizationCode\" WHERE \"Code\"=:code", new { code });
            }
        }





        /// <summary>
        /// Unlike GetByClientId there is no LIMIT: all matching rows are fetched, then the first
        /// one is taken, or null if there are none.
        /// </summary>
        public AuthClient GetByApplicationKey(string key)
        {
            using var connection = GetConnection();
            return connection.Query<AuthClient>($"{Select} WHERE a.\"ApplicationKey\" = :key", new { key }).FirstOrDefault();
        }

    }
}
