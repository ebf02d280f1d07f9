using System.Runtime.CompilerServices;
using Npgsql;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// The transactions that sessions hold on their connections, so that repositories working on a
/// session's connection join its transaction instead of beginning a second one.
/// </summary>
internal static class SessionTransactions
{
    private static readonly ConditionalWeakTable<NpgsqlConnection, NpgsqlTransaction> Transactions = new();

    public static void Set(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        Transactions.AddOrUpdate(connection, transaction);
    }

    public static void Remove(NpgsqlConnection connection)
    {
        Transactions.Remove(connection);
    }

    public static bool TryGet(NpgsqlConnection connection, out NpgsqlTransaction transaction)
    {
        return Transactions.TryGetValue(connection, out transaction);
    }
}
