/*
 * Updates user emails in a separate pages database, whose connection string is derived from the
 * storage server one.
 */
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.Configuration;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Dal;
using Storage.Server.Dal.Pages;

namespace Storage.Server.Dal.Impl.Pages;

public sealed class PagesRepository : RepositoryBase, IPagesRepository
{
    private static readonly Regex ReplaceRegex = new Regex("Database=[^;]*");

    public PagesRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.PagesConnection, UpdateConnectionString)
    {
    }

    /// <summary>
    /// Replaces every Database=... segment with Database=pagesdb, so "Host=h;Database=storage"
    /// becomes "Host=h;Database=pagesdb". A missing or blank source string yields an empty string.
    /// </summary>
    private static string UpdateConnectionString(IConfiguration root)
    {
        var connectionString = root.GetConnectionString(ConstsRepositories.StorageServerConnection);
        if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
        return ReplaceRegex.Replace(connectionString, $"Database=pagesdb");
    }

    public void UpdateEmail(string email, long userId)
    {
        const string query = "UPDATE public.users " +
                             $"SET email = :email " +
                             $"WHERE s_user_id = :userId";
        using var connection = GetConnection();
        // userId is bound as its decimal string, for example 42 as "42", to be compared with
        // s_user_id.
        connection.Query(query, new { email, userId = userId.ToString() });
    }
}
