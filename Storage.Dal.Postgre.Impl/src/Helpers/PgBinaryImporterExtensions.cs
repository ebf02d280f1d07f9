/*
 * Writes a sequence as one text value into a binary import row, or a database NULL when there is
 * nothing to write.
 */
using System;
using System.Collections.Generic;

using Npgsql;

using Storage.Server.Contracts.Helpers;

namespace Storage.Dal.Postgre.Impl.Helpers;

public static class PgBinaryImporterExtensions
{
    public static void WriteEnumerable<T>(this NpgsqlBinaryImporter writer,  char separator, IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(writer, nameof(writer));
        // The items are joined with the separator, so three items and ';' become "a;b;c". NULL is
        // written when FastAny(null) returns false.
        if (items.FastAny(null))
            writer.Write(string.Join(separator, items));
        else
            writer.WriteNull();
    }
}
