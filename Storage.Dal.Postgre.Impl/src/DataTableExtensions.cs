using System.Data;
using System.Reflection;

namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Turns lists into DataTables for table-valued parameters.
/// </summary>
public static class DataTableExtensions
{
	/// <summary>
	/// One column for each public property of <typeparamref name="T"/>, in declaration order, one
	/// row for each item. Enums are stored as their numbers, nulls as DBNull.
	/// </summary>
	public static DataTable ToDataTable<T>(this IEnumerable<T> items)
	{
		var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(x => x.CanRead && x.GetIndexParameters().Length == 0)
			.ToArray();

		var table = new DataTable();
		foreach (var property in properties)
		{
			var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			table.Columns.Add(property.Name, type.IsEnum ? Enum.GetUnderlyingType(type) : type);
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
}
