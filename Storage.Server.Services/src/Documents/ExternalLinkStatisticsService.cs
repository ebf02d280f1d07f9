/*
 * Serves external link statistics: paged lists, counts, filter facet counts, bulk enable/disable
 * and delete, CSV export and per-user saved search filters. Each path that reads or changes links
 * first turns the caller's roles into an allowed-customer list, which is null for super users, and
 * passes it to the repository with the request. Incoming requests of several shapes are mapped
 * into one ExternalLinkListRequest, with filter conditions translated field by field. Items
 * returned for display or export get URLs built from a cached site URL and the short link service.
 * Saved filters are stored as JSON per user, with id and name kept as separate columns.
 */
using System.Text;
using System.Text.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Documents;

public sealed class ExternalLinkStatisticsService : IExternalLinkStatisticsService
{
	/// <summary>
	/// Used both as the chunk size for id lookups before bulk changes and as the page size of the
	/// CSV export.
	/// </summary>
	private const int ExportPageSize = 200;

	private readonly IExternalLinkStatisticsRepository _externalLinkStatisticsRepository;
	private readonly IExternalLinkSearchFiltersRepository _filtersRepository;
	private readonly ICustomersService _customersService;
	private readonly IMessageSettingsService _messageSettingsService;
	private readonly IUserService _userService;
	private readonly IShortLinkService _shortLinkService;
	/// <summary>
	/// Filled by SiteUrl on first use and reused for the rest of this instance's life.
	/// </summary>
	private string? _siteUrl;

	public ExternalLinkStatisticsService(
		IExternalLinkStatisticsRepository repository,
		IExternalLinkSearchFiltersRepository filtersRepository,
		ICustomersService customersService,
		IMessageSettingsService messageSettingsService,
		IUserService userService,
		IShortLinkService shortLinkService)
	{
		_externalLinkStatisticsRepository = repository;
		_filtersRepository = filtersRepository;
		_customersService = customersService;
		_messageSettingsService = messageSettingsService;
		_userService = userService;
		_shortLinkService = shortLinkService;
	}

	/// <summary>
	/// Reads the site URL setting, or its default, only once per instance; every URL that
	/// PopulateLinkUrls builds after that uses the cached value.
	/// </summary>
	private string SiteUrl => _siteUrl ?? (_siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault));

	public List<ExternalLinkStatisticsItem> GetExternalLinks(ExternalLinkStatisticsRequest request, List<Role> userRoles)
	{
		ArgumentNullException.ThrowIfNull(request);
		// An ArgumentOutOfRangeException from mapping or from the repository becomes a bad request
		// with code 51027, keeping the original message.
		try
		{
			var repositoryRequest = MapRepositoryRequest(request);
			var result = _externalLinkStatisticsRepository.GetExternalLinkStatisticItems(
				repositoryRequest,
				GetAllowedCustomerIds(userRoles)).ToList();
			// URLs are not read from storage; they are derived from each item's entity type and
			// uid after the fetch.
			PopulateLinkUrls(result);
			return result;
		}
		catch (ArgumentOutOfRangeException ex)
		{
			throw new ApiException(ApiStatusCode.BadRequest, 51027, ex.Message);
		}
	}

	public long GetExternalLinksCount(ExternalLinkStatisticsRequest request, List<Role> userRoles)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Uses the same mapping and customer scope as GetExternalLinks, so the total matches the
		// list; an ArgumentOutOfRangeException here is not turned into an ApiException.
		var repositoryRequest = MapRepositoryRequest(request);
		return _externalLinkStatisticsRepository.GetCount(
			repositoryRequest,
			GetAllowedCustomerIds(userRoles));
	}

	public List<ExternalLinkStatisticsItem> SetEnabled(ICollection<long> ids, bool isEnabled, List<Role> userRoles)
	{
		// Removing duplicates means each id is read and changed only once.
		var distinctIds = ids.Distinct().ToList();
		var allowedCustomerIds = GetAllowedCustomerIds(userRoles);
		// The items are read before the change, so the returned list shows their state before
		// enabling or disabling; the same customer scope is passed to both the read and the
		// change.
		var items = GetItemsForAudit(distinctIds, allowedCustomerIds);
		_externalLinkStatisticsRepository.SetEnabled(distinctIds, isEnabled, allowedCustomerIds);
		return items;
	}

	public List<ExternalLinkStatisticsItem> Delete(ICollection<long> ids, List<Role> userRoles)
	{
		var distinctIds = ids.Distinct().ToList();
		var allowedCustomerIds = GetAllowedCustomerIds(userRoles);
		// Reading must come before the delete, because deleted items could no longer be fetched
		// for the returned list.
		var items = GetItemsForAudit(distinctIds, allowedCustomerIds);
		_externalLinkStatisticsRepository.Delete(distinctIds, allowedCustomerIds);
		return items;
	}

	/// <summary>
	/// Fetches items by id in chunks of ExportPageSize, each request asking for exactly the chunk's
	/// length; 450 ids give three requests of 200, 200 and 50. An empty id set makes no calls and
	/// returns an empty list.
	/// </summary>
	private List<ExternalLinkStatisticsItem> GetItemsForAudit(IReadOnlyCollection<long> ids, ICollection<int> allowedCustomerIds)
	{
		var items = new List<ExternalLinkStatisticsItem>();
		foreach (var pageIds in ids.Chunk(ExportPageSize))
		{
			items.AddRange(_externalLinkStatisticsRepository.GetExternalLinkStatisticItems(
				new ExternalLinkListRequest { Ids = pageIds, Count = pageIds.Length },
				allowedCustomerIds));
		}
		return items;
	}

	/// <summary>
	/// Each stored record is deserialized, and its Id and Name columns override whatever the JSON
	/// held.
	/// </summary>
	public List<ExternalLinkSearchFilters> GetFilters(long userId)
		=> _filtersRepository.GetList(userId).Select(Deserialize).ToList();

	public long SaveFilter(ExternalLinkSearchFilters filters, long userId)
	{
		ArgumentNullException.ThrowIfNull(filters);
		// The returned value is whatever the repository's Save gives back for the record.
		var record = Serialize(filters, userId);
		return _filtersRepository.Save(record);
	}

	/// <summary>
	/// The user id is passed along with the filter id, so the repository can scope the delete to
	/// that user.
	/// </summary>
	public void DeleteFilter(long id, long userId)
		=> _filtersRepository.Delete(id, userId);

	public async Task<ExternalLinksListFilterItem> GetExternalLinkFilterAsync(ExternalLinkFilterDataRequest dataRequest, List<Role> userRoles)
	{
		ArgumentNullException.ThrowIfNull(dataRequest);
		// Facet queries use Count 100 and Offset 0 unless the request sets them, and carry no
		// sort.
		var repRequet = MapRepositoryRequest(dataRequest);
		var allowedCustomers = GetAllowedCustomerIds(userRoles);
		// The requested filter type is echoed back so the caller can match the response to its
		// request.
		var response = new ExternalLinksListFilterItem() { FilterType = dataRequest.Type };

		switch (dataRequest.Type)
		{
			case FilterType.EntityTypesFilter:
				var objectTypesFilter = await _externalLinkStatisticsRepository.GetObjectTypesFilterCounterAsync(repRequet, allowedCustomers).ConfigureAwait(false);
				// The result is enumerated twice, once for the values and once for Sum, so it is
				// reused if already an array and otherwise materialized once.
				var objectTypesArray = objectTypesFilter as KeyValuePair<EntityTypes, int>[] ?? objectTypesFilter.ToArray();
				// Each enum value becomes a facet with its numeric value as Id and its enum name
				// as Name; TotalCount sums the counts, so counts of 3 and 5 give 8.
				response.Values = objectTypesArray.FastAny()
					? objectTypesArray.Select(x => new ListFilterItemValue
					{
						Id = (long)x.Key,
						Name = x.Key.ToString(),
						Count = x.Value
					}).ToList()
					: [];
				response.TotalCount = objectTypesArray.Sum(x => x.Value);
				break;

			case FilterType.RootFolderTypes:
				var rootDirFilter = await _externalLinkStatisticsRepository.GetRootDirectoryFilterCounterAsync(repRequet, allowedCustomers).ConfigureAwait(false);
				var rootDirArray = rootDirFilter as KeyValuePair<DirectoryType, int>[] ?? rootDirFilter.ToArray();
				response.Values = rootDirArray.FastAny()
					? rootDirArray.Select(x => new ListFilterItemValue
					{
						Id = (long)x.Key,
						Name = x.Key.ToString(),
						Count = x.Value
					}).ToList()
					: [];
				response.TotalCount = rootDirArray.Sum(x => x.Value);
				break;

			case FilterType.LinkUser:
				var userCounter = await _externalLinkStatisticsRepository.GetUserFilterCounterAsync(repRequet, allowedCustomers).ConfigureAwait(false);
				var userArray = userCounter as KeyValuePair<long, int>[] ?? userCounter.ToArray();
				// User names are fetched in one batch call; a user id without a match gets an
				// empty name. TotalCount is set only when there are users, and is otherwise left
				// at its default.
				if (userArray.FastAny())
				{
					var usersInfo = _userService.GetByIds(userArray.Select(x => x.Key).ToList(), false)
						.ToDictionary(x => x.Id);
					response.Values = userArray.Select(x => new ListFilterItemValue
					{
						Id = x.Key,
						Name = usersInfo.TryGetValue(x.Key, out var user) ? user.Name : string.Empty,
						Count = x.Value
					}).ToList();
					response.TotalCount = userArray.Sum(x => x.Value);
				}
				else
				{
					response.Values = [];
				}
				break;

			case FilterType.ExpirationStatus:
				// Two separate count queries are made; Ids 1 and -1 follow the sign convention
				// that MapFilterConditions reads back, where a positive sum means expired.
				var expiredCount = await _externalLinkStatisticsRepository.GetExpirationStatusFilterCounterAsync(
					repRequet, true, allowedCustomers).ConfigureAwait(false);
				var notExpiredCount = await _externalLinkStatisticsRepository.GetExpirationStatusFilterCounterAsync(
					repRequet, false, allowedCustomers).ConfigureAwait(false);
				response.Values =
				[
					new ListFilterItemValue { Id = 1, Name = "Expired", Count = expiredCount },
					new ListFilterItemValue { Id = -1, Name = "NotExpired", Count = notExpiredCount }
				];
				break;

			// Seven count queries run one after another, one per access type, in the order listed;
			// each facet Id is the enum's numeric value.
			case FilterType.AccessType:
				response.Values =
				[
					new ListFilterItemValue
					{
						Name = "View",
						Id = (long)AccessType.View,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.View, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "Download",
						Id = (long)AccessType.Download,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.Download, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "OnlyUpload",
						Id = (long)AccessType.OnlyUpload,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.OnlyUpload, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "Lock",
						Id = (long)AccessType.Lock,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.Lock, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "LockPrint",
						Id = (long)AccessType.LockPrint,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.LockPrint, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "LockCopy",
						Id = (long)AccessType.LockCopy,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.LockCopy, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Name = "LockDownload",
						Id = (long)AccessType.LockDownload,
						Count = await _externalLinkStatisticsRepository.GetAccessTypeFilterCounterAsync(repRequet, AccessType.LockDownload, allowedCustomers).ConfigureAwait(false)
					}
				];
				break;

			// Uses the same 1 and -1 convention as the expiration facet, which MapFilterConditions
			// reads as with or without a password.
			case FilterType.PasswordExists:
				response.Values =
				[
					new ListFilterItemValue
					{
						Id = 1,
						Name = "Password",
						Count = await _externalLinkStatisticsRepository.GetPasswordExistsFilterCounterAsync(repRequet, true, allowedCustomers).ConfigureAwait(false)
					},
					new ListFilterItemValue
					{
						Id = -1,
						Name = "NotPassword",
						Count = await _externalLinkStatisticsRepository.GetPasswordExistsFilterCounterAsync(repRequet, false, allowedCustomers).ConfigureAwait(false)
					}
				];
				break;

			// Availability returns a response carrying only the filter type, with no values or
			// counts.
			case FilterType.Availability:
				break;

			// Any other filter type is rejected as a bad request with code 63001.
			default:
				throw new ApiException(ApiStatusCode.BadRequest, 63001, "NoSetExternaLinkFilterType");
		}

		return response;
	}

	/// <summary>
	/// The file name comes from culture-specific texts, the same texts the export uses.
	/// </summary>
	public string GetExportFileName(string? culture)
		=> ExternalLinksCsvBuilder.BuildFileName(ExternalLinksCsvTexts.Create(_messageSettingsService, culture));

	public async Task WriteExportCsvAsync(
		ExternalLinkExportRequest request,
		List<Role> userRoles,
		Stream output,
		string? culture)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(output);
		var allowedCustomerIds = GetAllowedCustomerIds(userRoles);
		// UTF8Encoding(true) writes a byte order mark, and leaveOpen keeps the caller's stream
		// usable after the writer is disposed.
		await using var writer = new StreamWriter(output, new UTF8Encoding(true), bufferSize: 64 * 1024, leaveOpen: true);
		var texts = ExternalLinksCsvTexts.Create(_messageSettingsService, culture);
		// The header is written once, before any page of rows.
		await writer.WriteLineAsync(texts.Header).ConfigureAwait(false);
		var offset = 0;
		List<ExternalLinkStatisticsItem> page;
		// Pages are fetched at offsets 0, 200, 400 and so on until one comes back empty; 450
		// matching rows give pages of 200, 200 and 50, then a fourth, empty query ends the loop.
		do
		{
			var pageRequest = GetPageRequest(request, offset);
			page = _externalLinkStatisticsRepository
				.GetExternalLinkStatisticItems(pageRequest, allowedCustomerIds)
				.ToList();
			PopulateLinkUrls(page);
			foreach (var item in page)
			{
				await writer.WriteLineAsync(ExternalLinksCsvBuilder.BuildRow(item, texts)).ConfigureAwait(false);
			}
			offset += ExportPageSize;
		} while (page.Count > 0);
		// Flushing here pushes the last buffered rows into the output before the method returns.
		await writer.FlushAsync().ConfigureAwait(false);
	}

	private static ExternalLinkListRequest MapRepositoryRequest(ExternalLinkStatisticsRequest request)
	{
		// Paging, query and sort are copied as given; filter conditions are applied afterwards.
		var repositoryRequest = new ExternalLinkListRequest
		{
			Count = request.Count,
			Offset = request.Offset,
			Query = request.Query,
			SortField = request.SortField,
			SortOrder = request.SortOrder
		};
		return MapFilterConditions(repositoryRequest, request.FilterConditions);
	}

	private static ExternalLinkListRequest MapRepositoryRequest(ExternalLinkFilterDataRequest dataRequest)
	{
		var repositoryRequest = new ExternalLinkListRequest
		{
			Count = dataRequest.Count ?? 100,
			Offset = dataRequest.Offset ?? 0,
			Query = dataRequest.Query
		};
		return MapFilterConditions(repositoryRequest, dataRequest.FilterConditions);
	}

	private static ExternalLinkListRequest MapFilterConditions(
		ExternalLinkListRequest request,
		ICollection<FilterCondition>? filterConditions)
	{
		// With no conditions, the request keeps only the fields set by the caller.
		if (filterConditions is null)
		{
			return request;
		}

		// A later condition of the same type overwrites what an earlier one set.
		foreach (var condition in filterConditions)
		{
			switch (condition.Type)
			{
				case FilterType.EntityTypesFilter:
					request.EntityTypes = condition.NumValues.ToList();
					break;
				case FilterType.RootFolderTypes:
					request.RootFolderTypes = condition.NumValues.ToList();
					break;
				case FilterType.LinkUser:
					request.UserIds = condition.NumValues.ToList();
					break;
				case FilterType.ExpirationStatus:
					// Selected values are summed: [1] means expired, [-1] means not expired, and
					// [1, -1] sums to 0, which leaves IsExpired unset so both kinds match.
					var expirationSum = condition.NumValues.Sum();
					if (expirationSum != 0)
					{
						request.IsExpired = expirationSum > 0;
					}
					break;
				case FilterType.PasswordExists:
					var passwordSum = condition.NumValues.Sum();
					if (passwordSum != 0)
					{
						request.HasPassword = passwordSum > 0;
					}
					break;
				case FilterType.AccessType:
					// Each value is cast to int and kept only if it is a defined AccessType; if
					// none are defined, AccessTypes becomes an empty list, not null.
					if (condition.NumValues.FastAny())
					{
						request.AccessTypes = new List<AccessType>(condition.NumValues.Length);
						foreach (var num in condition.NumValues)
						{
							var accessInt = (int)num;
							if (Enum.IsDefined(typeof(AccessType), accessInt))
							{
								request.AccessTypes.Add((AccessType)accessInt);
							}
						}
					}
					break;
				case FilterType.ExpirationDate:
					// A condition with no DateRange sets both bounds to null.
					request.ExpirationDateFrom = condition.DateRange?.From;
					request.ExpirationDateTo = condition.DateRange?.To;
					break;
				case FilterType.CreateDate:
					request.FromDate = condition.DateRange?.From;
					request.ToDate = condition.DateRange?.To;
					break;
				case FilterType.ModifiedDate:
					request.ModifiedDateFrom = condition.DateRange?.From;
					request.ModifiedDateTo = condition.DateRange?.To;
					break;
			}
		}
		return request;
	}

	/// <summary>
	/// When the export names explicit Ids, only those ids, paging and sort are used and every other
	/// filter is ignored; otherwise all filter fields are copied and Ids stays unset.
	/// </summary>
	private static ExternalLinkListRequest GetPageRequest(ExternalLinkExportRequest request, int offset) =>
		request.Ids?.Any() == true
			? new ExternalLinkListRequest
			{
				Count = ExportPageSize,
				Offset = offset,
				Ids = request.Ids,
				SortField = request.SortField,
				SortOrder = request.SortOrder
			}
			: new ExternalLinkListRequest
			{
				Count = ExportPageSize,
				Offset = offset,
				Id = request.Id,
				EntityTypes = request.EntityTypes,
				UserIds = request.UserIds,
				IsEnabled = request.IsEnabled,
				FromDate = request.FromDate,
				ToDate = request.ToDate,
				ExpirationDateFrom = request.ExpirationDateFrom,
				ExpirationDateTo = request.ExpirationDateTo,
				EntityName = request.EntityName,
				Query = request.Query,
				AccessTypes = request.AccessTypes,
				HasPassword = request.HasPassword,
				RootFolderTypes = request.RootFolderTypes,
				IsExpired = request.IsExpired,
				OwnerIds = request.OwnerIds,
				ModifiedDateFrom = request.ModifiedDateFrom,
				ModifiedDateTo = request.ModifiedDateTo,
				SortField = request.SortField,
				SortOrder = request.SortOrder
			};

	private void PopulateLinkUrls(List<ExternalLinkStatisticsItem> items)
	{
		foreach (var item in items)
		{
			// Files link by uid, folders by uid and entity id joined with an underscore, and other
			// types by a path segment; a folder with uid abc and EntityId 42 gives
			// {SiteUrl}/Link?uid=abc_42.
			item.LinkUrl = item.EntityType switch
			{
				EntityTypes.File => $"{SiteUrl}/Link?uid={item.Uid}",
				EntityTypes.Folder => $"{SiteUrl}/Link?uid={item.Uid}_{item.EntityId}",
				_ => $"{SiteUrl}/link/{item.Uid}",
			};
			// StandardUrl always mirrors the URL built just above it.
			item.StandardUrl = item.LinkUrl;
			// ShortUrl stays null when the item has no short uid, so the short link service is
			// called only for items that have one.
			item.ShortUrl = string.IsNullOrEmpty(item.ShortUid)
				? null
				: _shortLinkService.GetPublicUrl(item.ShortUid);
		}
	}

	/// <summary>
	/// Returns null for super users, so no customer list goes to the repository; for other users it
	/// returns the ids that the customers service gives for their roles.
	/// </summary>
	private List<int>? GetAllowedCustomerIds(List<Role> userRoles)
	{
		var isSuperUser = userRoles.Any(x => x.Type == RoleType.SuperUser);
		return !isSuperUser
			? _customersService.SuccessCustomers(userRoles).ToList()
			: null;
	}

	/// <summary>
	/// A JSON null literal yields a new empty filters object, so the caller never gets null; Id and
	/// Name are then taken from the record.
	/// </summary>
	private static ExternalLinkSearchFilters Deserialize(ExternalLinkSearchFilterRecord record)
	{
		var filters = JsonSerializer.Deserialize<ExternalLinkSearchFilters>(record.Json)
			?? new ExternalLinkSearchFilters();
		filters.Id = record.Id;
		filters.Name = record.Name;
		return filters;
	}

	/// <summary>
	/// The whole filters object, Id and Name included, is serialized into Json, and Id and Name are
	/// also stored as separate columns.
	/// </summary>
	private static ExternalLinkSearchFilterRecord Serialize(ExternalLinkSearchFilters filters, long userId) => new()
	{
		Id = filters.Id,
		UserId = userId,
		Name = filters.Name,
		Json = JsonSerializer.Serialize(filters)
	};
}
