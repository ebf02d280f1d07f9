/*
 * Maps LDAP sync data to API models. LdapSyncResultsModel.From turns a result page and per-kind
 * counts into items through LdapSyncResultItemModel.FromResult. FromResult lowercases the action,
 * reduces the object type to "group" or "user", drops empty or unknown stages, and parses the JSON
 * details into attribute changes. LdapSyncRunModel.FromTask builds a run summary from a task: it
 * reads the stage, mode and counters from the task's JSON through LdapSyncTaskData.Parse, and
 * takes the status, percent and start time from the task itself.
 */
using System.Text.Json;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Controllers.Models.Customer;

public sealed class LdapSyncResultItemModel
{
	public long Id { get; set; }

	public string? ObjectType { get; set; }

	public string? ObjectName { get; set; }

	public string? Action { get; set; }

	/// <summary>Этап синхронизации, с которым связана строка; null если строка не привязана к этапу (тривиальная).</summary>
	public string? Stage { get; set; }

	/// <summary>
	/// Атрибутные изменения строки, разобранные из json деталей. Пусто для строк без деталей.
	/// </summary>
	public List<LdapSyncAttributeChange> Changes { get; set; } = new();

	public string? Reason { get; set; }

	public static LdapSyncResultItemModel FromResult(LdapSyncResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		// A Group object type becomes "group" and every other value becomes "user". Stage is null
		// for None and for any numeric value that is not defined in the enum.
		return new LdapSyncResultItemModel
		{
			Id = result.Id,
			ObjectType = result.ObjectType == LdapSyncObjectType.Group ? "group" : "user",
			ObjectName = result.ObjectName,
			Action = result.Action.ToString().ToLowerInvariant(),
			Stage = result.Stage != LdapSyncStage.None && Enum.IsDefined(result.Stage)
				? result.Stage.ToString()
				: null,
			Changes = ParseChanges(result.Details),
			Reason = result.Reason,
		};
	}

	/// <summary>Непригодный json даёт пустой список — диагностика не ломает ответ.</summary>
	private static List<LdapSyncAttributeChange> ParseChanges(string? details)
	{
		// Null, empty or whitespace-only details return an empty list without calling the
		// deserializer.
		if (string.IsNullOrWhiteSpace(details))
			return new();
		try
		{
			// A JSON literal null deserializes to null and is replaced with an empty list.
			return JsonSerializer.Deserialize<List<LdapSyncAttributeChange>>(details, Options) ?? new();
		}
		catch (JsonException)
		{
			// Only JsonException is caught. Any other exception from deserialization propagates to
			// the caller.
			return new();
		}
	}

	/// <summary>
	/// Case-insensitive property matching, so JSON keys bind whatever their casing.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive = true,
	};
}

public sealed class LdapSyncResultsModel
{
	public List<LdapSyncResultItemModel> Items { get; set; } = new();

	public int Total { get; set; }

	/// <summary>История изменений: только Changed.</summary>
	public int ChangesTotal { get; set; }

	/// <summary>Диагностика: только Failed.</summary>
	public int ErrorsTotal { get; set; }

	public static LdapSyncResultsModel From(
		LdapSyncResultPage page,
		IReadOnlyDictionary<LdapSyncResultKind, int>? counts)
	{
		// counts может не содержать видов без строк — читаем через TryGetValue.
		ArgumentNullException.ThrowIfNull(page);
		// Total comes from the page, not Items.Count, so it can exceed the number of items
		// returned. A null counts map or a missing kind gives 0. Example: counts {Change: 3}
		// yields ChangesTotal 3 and ErrorsTotal 0.
		return new LdapSyncResultsModel
		{
			Items = page.Items.Select(LdapSyncResultItemModel.FromResult).ToList(),
			Total = page.Total,
			ChangesTotal = counts != null && counts.TryGetValue(LdapSyncResultKind.Change, out var changed) ? changed : 0,
			ErrorsTotal = counts != null && counts.TryGetValue(LdapSyncResultKind.Error, out var failed) ? failed : 0,
		};
	}
}

public sealed class LdapSyncRunModel
{
	public long Id { get; set; }

	public string? Status { get; set; }

	/// <summary>
	/// Текущий этап синхронизации из json задачи; null, если этап не задан или неизвестен.
	/// </summary>
	public string? Stage { get; set; }

	public string? Mode { get; set; }

	public DateTime? StartedAt { get; set; }

	public DateTime? FinishedAt { get; set; }

	public double Percent { get; set; }

	/// <summary>
	/// Nullable and copied as-is from the task data, so an unknown total stays null.
	/// </summary>
	public int? Total { get; set; }

	public int Processed { get; set; }

	public int Failed { get; set; }

	public int UsersCreated { get; set; }

	public int UsersUpdated { get; set; }

	public int UsersSkipped { get; set; }

	public int UsersUnchanged { get; set; }

	public int UsersBlocked { get; set; }

	public int GroupsCreated { get; set; }

	public int GroupsRenamed { get; set; }

	public int GroupsUnchanged { get; set; }

	public int GroupsFailed { get; set; }

	public int MembersAdded { get; set; }

	public int MembersRemoved { get; set; }

	public int ErrorsCount { get; set; }

	public static LdapSyncRunModel FromTask(UserTask task)
	{
		ArgumentNullException.ThrowIfNull(task);
		var data = LdapSyncTaskData.Parse(task.Json);
		// stage=STAGE_NONE (=0) — у строки нет явно заданного этапа синхронизации.
		var parsedStage = (LdapSyncStage)data.Stage;
		// Stage follows the same rule as the result items. A null or empty Mode becomes "manual".
		// StartedAt is marked as UTC, while FinishedAt is copied unchanged.
		return new LdapSyncRunModel
		{
			Id = task.Id,
			Status = task.Status.ToString(),
			Stage = parsedStage != LdapSyncStage.None && Enum.IsDefined(parsedStage)
				? parsedStage.ToString()
				: null,
			Mode = string.IsNullOrEmpty(data.Mode) ? "manual" : data.Mode,
			StartedAt = AsUtc(task.Timestamp),
			FinishedAt = data.FinishedAt,
			Percent = task.Percent,
			Total = data.Total,
			Processed = data.Processed,
			Failed = data.Failed,
			UsersCreated = data.UsersCreated,
			UsersUpdated = data.UsersUpdated,
			UsersSkipped = data.UsersSkipped,
			UsersUnchanged = data.UsersUnchanged,
			UsersBlocked = data.UsersBlocked,
			GroupsCreated = data.GroupsCreated,
			GroupsRenamed = data.GroupsRenamed,
			GroupsUnchanged = data.GroupsUnchanged,
			GroupsFailed = data.GroupsFailed,
			MembersAdded = data.MembersAdded,
			MembersRemoved = data.MembersRemoved,
			ErrorsCount = data.ErrorsCount,
		};
	}

	/// <summary>
	/// Relabels an Unspecified time as UTC without shifting the clock value. Example: 10:00
	/// Unspecified becomes 10:00 UTC. Local and Utc values and null pass through unchanged.
	/// </summary>
	private static DateTime? AsUtc(DateTime? value) => value.HasValue && value.Value.Kind == DateTimeKind.Unspecified
		? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
		: value;

	/// <summary>
	/// A null sequence yields an empty list. Each task is mapped through FromTask in order.
	/// </summary>
	public static List<LdapSyncRunModel> FromTasks(IEnumerable<UserTask>? tasks) =>
		(tasks ?? Enumerable.Empty<UserTask>()).Select(FromTask).ToList();
}
