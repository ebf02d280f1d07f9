using System.Data;
using System.Reflection;
using Dapper;

namespace Storage.Server.Dal.Impl;

/// <summary>
/// Turns lists into DataTables for SQL Server table-valued parameters.
/// </summary>
public static class DataTableExtensions
{
	/// <summary>
	/// One column for each public property of <typeparamref name="T"/>, in declaration order (a
	/// table type matches columns by position), one row for each item. Enums are stored as their
	/// numbers, nulls as DBNull.
	/// </summary>
	public static DataTable ToDataTable<T>(this IEnumerable<T> items)
	{
		var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(x => x.CanRead && x.GetIndexParameters().Length == 0)
			.ToArray();

		var table = new DataTable();
		foreach (var property in properties)
		{
			table.Columns.Add(property.Name, GetColumnType(property.PropertyType));
		}

		if (items == null)
		{
			return table;
		}

		foreach (var item in items)
		{
			var row = table.NewRow();
			for (var i = 0; i < properties.Length; i++)
			{
				var value = properties[i].GetValue(item);
				row[i] = value == null
					? DBNull.Value
					: value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
			}

			table.Rows.Add(row);
		}

		return table;
	}

	/// <summary>
	/// A single column named <paramref name="columnName"/> holding the values, one row each, for a
	/// table type such as [dbo].[BigintIdsTable].
	/// </summary>
	public static DataTable ToDataTable<T>(this IEnumerable<T> values, string columnName)
	{
		var columnType = GetColumnType(typeof(T));
		var table = new DataTable();
		table.Columns.Add(columnName, columnType);

		if (values == null)
		{
			return table;
		}

		foreach (var value in values)
		{
			table.Rows.Add(value == null
				? DBNull.Value
				: value is Enum ? Convert.ChangeType(value, columnType) : value);
		}

		return table;
	}

	/// <summary>
	/// The ids picked by <paramref name="selector"/> as a [dbo].[BigintIdsTable] table-valued
	/// parameter (one column Id), to be read with SELECT Id FROM @ids.
	/// </summary>
	public static SqlMapper.ICustomQueryParameter ToLongIds<T>(this IEnumerable<T> items, Func<T, long> selector)
	{
		ArgumentNullException.ThrowIfNull(selector);

		return (items ?? Enumerable.Empty<T>()).Select(selector).ToDataTable("Id").AsTableValuedParameter("[dbo].[BigintIdsTable]");
	}

	private static Type GetColumnType(Type type)
	{
		var columnType = Nullable.GetUnderlyingType(type) ?? type;
		return columnType.IsEnum ? Enum.GetUnderlyingType(columnType) : columnType;
	}
}
