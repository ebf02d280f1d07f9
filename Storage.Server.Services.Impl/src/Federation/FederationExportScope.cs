using Newtonsoft.Json;
using Storage.Server.Dal.Federation;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Условие среза экспорта сервера: список клиентов, каждый — сам по себе или вместе с поддеревом.
/// Значение задаётся как JSON-массив объектов <see cref="FederationExportScopeItemDto"/>.
/// </summary>
public static class FederationExportScope
{
	/// <summary>
	/// Null — условие не задано (срез не сужается); битый JSON — пустой список (не экспортируется ничего);
	/// иначе — список элементов условия.
	/// </summary>
	public static List<FederationExportScopeItemDto>? Parse(string? json)
	{
		// Blank or whitespace input is treated like null: no condition, export unrestricted.
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		try
		{
			// A JSON null literal deserializes to null and becomes an empty list, so it exports
			// nothing, unlike a missing value.
			return JsonConvert.DeserializeObject<List<FederationExportScopeItemDto>>(json)?.Where(x => x != null)
				.ToList() ?? new List<FederationExportScopeItemDto>(0);
		}
		catch (JsonException)
		{
			// Broken JSON narrows the export to nothing rather than widening it to everything.
			return new List<FederationExportScopeItemDto>(0);
		}
	}

	public static string Serialize(IEnumerable<FederationExportScopeItemDto> items)
	{
		// Duplicate Ids merge into one item that includes children if any copy did; ids of zero or
		// less are dropped and output is sorted by Id.
		return JsonConvert.SerializeObject((items ?? Enumerable.Empty<FederationExportScopeItemDto>())
			.Where(x => x != null && x.Id > 0)
			.GroupBy(x => x.Id)
			.Select(g => new FederationExportScopeItemDto { Id = g.Key, WithChildren = g.Any(x => x.WithChildren) })
			.OrderBy(x => x.Id)
			.ToList());
	}

	/// <summary>
	/// Сужает дерево достижимых клиентов условием: клиент без потомков попадает в результат сам, с потомками —
	/// вместе с поддеревом; в результат попадают только клиенты из исходного дерева. Пустое дерево даёт пустой
	/// результат, незаданное условие оставляет дерево без изменений.
	/// </summary>
	public static Task<IReadOnlyCollection<long>?> ExpandAsync(string? json, IReadOnlyCollection<long>? tree,
		IFederationChangeLogRepository repository, CancellationToken cancellationToken)
	{
		return ExpandAsync(Parse(json), tree, repository, cancellationToken);
	}

	public static async Task<IReadOnlyCollection<long>?> ExpandAsync(IReadOnlyCollection<FederationExportScopeItemDto>? items,
		IReadOnlyCollection<long>? tree, IFederationChangeLogRepository repository, CancellationToken cancellationToken)
	{
		// An empty tree wins over everything, even an unset condition.
		if (tree == null || tree.Count == 0)
		{
			return new List<long>(0);
		}

		if (items == null)
		{
			return tree;
		}

		var treeSet = new HashSet<long>(tree);
		var result = new HashSet<long>();
		foreach (var item in items)
		{
			// Items outside the reachable tree are skipped, so the condition can only narrow the
			// tree.
			if (item == null || !treeSet.Contains(item.Id))
			{
				continue;
			}

			if (!item.WithChildren)
			{
				result.Add(item.Id);
				continue;
			}

			// The cast to int truncates Ids above int.MaxValue.
			var subtree = await repository.GetCustomerSubtreeIdsAsync((int) item.Id, cancellationToken)
				.ConfigureAwait(false);
			foreach (var subtreeId in subtree)
			{
				// Subtree members are kept only if they are also in the reachable tree.
				if (treeSet.Contains(subtreeId))
				{
					result.Add(subtreeId);
				}
			}
		}

		return result.OrderBy(x => x).ToList();
	}
}
