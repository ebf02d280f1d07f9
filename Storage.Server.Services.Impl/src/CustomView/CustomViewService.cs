/*
 * Validates, stores and reads users' saved views of entities, with projects and sprints handled
 * specially. Read paths load views from the repository, check entity access through HasRights,
 * give default views a localized name through SetCustomViewName, and turn the stored Json into
 * Value. For projects and sprints, Value is rebuilt by CheckByProjectSettings, which syncs the
 * displayed fields with the top-level project's Labels and Attributes features and its task
 * attributes. Save, UpdateValue and ChangeOrder call Get first, so its existence, access and
 * privacy checks run before anything is written. Get and UpdateValue treat an OwnerId of -1 as a
 * special case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.CustomViews;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Processing.Services.TasksExport.Entities;

namespace Storage.Server.Services.Impl.CustomView
{
	using CustomView = Storage.Server.Contracts.Views.CustomView;

	public sealed class CustomViewService : ICustomViewService
	{
		private readonly ICustomViewRepository _customViewRepository;
		private readonly IAccessRightsService _accessRightsService;
		private readonly IProjectAccessRightService _projectAccessRightService;
		private readonly IMessageSettingsService _messageSettingsService;
		private readonly IProjectSettingsService _projectSettingsService;
		private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
		private readonly IProjectSprintRepository _projectSprintRepository;
		private readonly IProjectRepository _projectRepository;
		private readonly IUserRepository _userRepository;
		/// <summary>
		/// Message-settings key whose per-culture value SetCustomViewName parses as a JSON
		/// dictionary from ProjectDeskViewTypes to display name.
		/// </summary>
		private readonly string _projectViewTypeKey = "ProjectViewType.Localization";

		public CustomViewService(
			ICustomViewRepository customViewRepository,
			IAccessRightsService accessRightsService,
			IProjectAccessRightService projectAccessRightService,
			IMessageSettingsService messageSettingsService,
			IProjectSettingsService projectSettingsService,
			IProjectTaskAttributeRepository projectTaskAttributeRepository,
			IProjectSprintRepository projectSprintRepository,
			IProjectRepository projectRepository,
			IUserRepository userRepository)
		{
			_customViewRepository = customViewRepository;
			_accessRightsService = accessRightsService;
			_projectAccessRightService = projectAccessRightService;
			_messageSettingsService = messageSettingsService;
			_projectSettingsService = projectSettingsService;
			_projectTaskAttributeRepository = projectTaskAttributeRepository;
			_projectSprintRepository = projectSprintRepository;
			_projectRepository = projectRepository;
			_userRepository = userRepository;
		}

		/// <summary>
		/// Checks run in a fixed order: null input, entity id, entity access, type rules, then
		/// ownership. A positive Id is an update and any other Id creates a view.
		/// </summary>
		public CustomView Save(CustomView item, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (item == null) {
				throw new ApiException(ApiStatusCode.NotAcceptable, "Item cannot be null");
			}

			// EntityId must be present and positive, so null and 0 are both rejected before
			// HasRights is asked.
			if (item.EntityType == EntityTypes.Unknown || item.EntityId == null || item.EntityId < 1) {
				throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
			}

			if (!HasRights(item.EntityId.Value, item.EntityType, user)) {
				throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to {item.EntityType} {item.EntityId}");
			}

			switch (item.EntityType) {
				case EntityTypes.Project:
				case EntityTypes.Sprint: {
						// Type is matched case-insensitively against the ProjectDeskViewTypes
						// names, so "timeline" and "Timeline" both parse.
						if (!Enum.TryParse<ProjectDeskViewTypes>(item.Type, true, out var viewType)) {
							throw new ApiException(ApiStatusCode.NotAcceptable, $"Incorrect type for {item.EntityType}");
						}

						// A Timeline request is replaced by a fresh view that keeps only Id, Order
						// and the entity, and is forced to be default and private. Name and Value
						// are dropped, so a new Timeline view gets the default Value below.
						if (viewType == ProjectDeskViewTypes.Timeline) {
							item = new CustomView
							{
								Id = item.Id,
								Order = item.Order,
								IsDefault = true,
								Type = "Timeline".ToLowerInvariantLocal(),
								EntityId = item.EntityId,
								EntityType = item.EntityType,
								IsPrivate = true,
							};
						} else if (!item.IsDefault && string.IsNullOrEmpty(item.Name)) {
							throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect name parameter for a custom view");
						} else if (item.IsDefault && !item.IsPrivate) {
							throw new ApiException(ApiStatusCode.NotAcceptable, "Default custom views cannot be public");
						}
					}
					break;
			}

            // Get throws NotFound for a missing id and also applies its access and privacy checks
            // before ownership is compared.
            if (item.Id > 0) {
                var dbCustomView = Get(user, item.Id);
                if (dbCustomView.OwnerId != user.Id) {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"You are not an owner of a custom view for {item.EntityType} {item.EntityId}");
                }

                // The stored IsDefault is used, so a default view stays private even if the
                // request sends IsDefault as false.
                if (dbCustomView.IsDefault && !item.IsPrivate) {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Default custom views cannot be public");
                }
            }
            else {
                // New views are always owned by the caller, whatever OwnerId the request carried.
                item.OwnerId = user.Id;
                if (item.Value == null) {
                    // For EntityTypes.Project the key is "CustomView.Project.Default"; that
                    // setting's JSON becomes the initial Value.
                    var key = GetDefaultEntityKey(item.EntityType);
                    var setting = _messageSettingsService.GetByKey(key);
                    item.Value = JsonConvert.DeserializeObject<dynamic>(setting);
                }
            }

            // Serialize value to property Json
            item.Json = null;
            // Json is the field the repository persists; a null Value serializes to "null".
            item.Json = JsonConvert.SerializeObject(item.Value);

            _customViewRepository.Save(item);

			return item;
		}

		/// <summary>
		/// Replaces only the stored JSON value, after Get has checked access and privacy.
		/// </summary>
		public void UpdateValue(long id, object value, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));
			ArgumentNullException.ThrowIfNull(value, nameof(value));

            var dbCustomView = Get(user, id);
            // A view with OwnerId -1 is refused even if the caller's Id were also -1.
            if (dbCustomView.OwnerId == -1 || dbCustomView.OwnerId != user.Id) {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You are not an owner of a custom view for {dbCustomView.EntityType} {dbCustomView.EntityId}");
            }


            // The value is stored as serialized JSON without any check of its shape.
            var json = JsonConvert.SerializeObject(value);

			_customViewRepository.UpdateValue(id, json);
		}

		/// <summary>
		/// Only defaults that have no entity (EntityId null or below 1) are refused; the caller's
		/// id is passed to the repository with the new order.
		/// </summary>
		public void ChangeOrder(long id, long order, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

            var dbCustomView = Get(user, id);
            if (dbCustomView.IsDefault && (dbCustomView.EntityId == null || dbCustomView.EntityId < 1)) {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You cannot change a default custom view for {dbCustomView.EntityType}");
            }

            _customViewRepository.ChangeOrder(id, order, user.Id);
		}

		public CustomView Get(User user, long id)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			// The lookup is given the caller's id as well as the view id; a null result becomes
			// NotFound.
			var item = _customViewRepository.Get(id, user.Id);

			if (item == null) {
				throw new ApiException(ApiStatusCode.NotFound, "No views was found");
			}

            // Views with OwnerId -1, or with no entity, skip the entity access check.
            if (item.OwnerId != -1 && item.EntityId != null) {
				var entityId = item.EntityId.Value;
                if (!HasRights(entityId, item.EntityType, user)) {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to {item.EntityType} {item.EntityId}");
                }
            }

            // A private view is readable only by its owner, except when OwnerId is -1.
            if (item.IsPrivate && item.OwnerId != -1 && item.OwnerId != user.Id) {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to a custom view of {item.EntityType} {item.EntityId}");
            }

            // The user's stored culture decides the localized name of default views.
            var userRecord = _userRepository.Get(user.Id);
            SetCustomViewName(item, userRecord.Culture);

			// Project and sprint views get a typed value adjusted to project settings; other types
			// get the raw JSON as a dynamic object.
			switch (item.EntityType) {
				case EntityTypes.Project:
				case EntityTypes.Sprint: {

						item.Value = CheckByProjectSettings(item);

						break;
					}
				default:
					item.Value = JsonConvert.DeserializeObject<dynamic>(item.Json);
					break;
			}

			// Json is cleared so callers receive only Value.
			item.Json = null;



			return item;
		}

		/// <summary>
		/// The optional filters go straight to the repository; views on entities the user cannot
		/// read are dropped.
		/// </summary>
		public List<CustomView> GetByOwner(User user, EntityTypes? entityType = null,
			List<long> entityIds = null, string type = null)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			var views = _customViewRepository.GetByOwner(user.Id, entityType, entityIds, type);

			var userRecord = _userRepository.Get(user.Id);
			// The loop runs over a copy because views.Remove changes the list, and removing from
			// the list being enumerated would throw.
			foreach (var item in views.ToList()) {

                if(item.EntityId is not null) {
                    if (!HasRights(item.EntityId.Value, item.EntityType, user)) {
						views.Remove(item);
						continue;
					}
                }

				SetCustomViewName(item, userRecord.Culture);

				// Unlike Get, no project-settings adjustment happens here; every type gets a
				// dynamic Value.
				item.Value = JsonConvert.DeserializeObject<dynamic>(item.Json);
				item.Json = null;
			}

			return views;
		}

		public List<CustomView> GetByEntityIds(
			User user,
			EntityTypes entityType,
			List<long> entityIds)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			var views = _customViewRepository.GetByEntityIds(entityIds, entityType, user.Id);
			var userRecord = _userRepository.Get(user.Id);
			foreach (var item in views) {
				// The branch follows the requested entityType, not each item's own EntityType.
				switch (entityType) {
					case EntityTypes.Project:
					case EntityTypes.Sprint: {

							item.Value = CheckByProjectSettings(item);

							break;
						}
					default:
						item.Value = JsonConvert.DeserializeObject<dynamic>(item.Json);
						break;
				}

				item.Json = null;
				SetCustomViewName(item, userRecord.Culture);
			}


			return views;
		}

		public List<ShortCustomView> GetShortItems(User user, EntityTypes entityType,
			List<long> entityIds = null)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			// Ids the user cannot read are removed from the caller's own list in place; a null
			// list is passed on as null.
			entityIds?.RemoveAll(x => !HasRights(x, entityType, user));

			List<ShortCustomView> views = _customViewRepository.GetShortItems(entityIds, entityType, user.Id);

			switch (entityType) {
				case EntityTypes.Project:
				case EntityTypes.Sprint: {
						// When FastAny reports no items, a fresh list replaces the result so
						// AddRange below has a list to add to.
						if (!views.FastAny()) {
							views = new List<ShortCustomView>();
						}

						//default views as fallback
						var viewTypes = Enum
							.GetNames(typeof(ProjectDeskViewTypes))
							.Select(x => x.ToLowerInvariantLocal()).ToList();

						// View types already covered by a default view among the results.
						var foundTypes =
							views
								.Where(x => x.IsDefault && viewTypes.Contains(x.Type))
								.Select(x => x.Type)
								.Distinct().ToList();

						// If the results already hold a default "timeline" view, timeline is not
						// fetched again from the defaults.
						var notFoundTypes = viewTypes.Except(foundTypes).ToArray();

                        if (notFoundTypes.FastAny())
                        {
                            // Defaults come back as full CustomView objects, so Json and Value are
                            // cleared to match the short form.
                            var defaultViews = GetDefaultItems(entityType, notFoundTypes);
                            defaultViews.ForEach(x =>
                            {
                                x.Json = null;
                                x.Value = null;
                            });
                            views.AddRange(defaultViews);
                        }

						break;
					}
			}

            // Names are localized after the fallbacks are added, so default views get the user's
            // culture too.
            var userRecord = _userRepository.Get(user.Id);
            foreach (var item in views)
            {
                SetCustomViewName(item, userRecord.Culture);
            }

			return views;
		}

		/// <summary>
		/// Does no access check; types narrows the defaults to the given type names.
		/// </summary>
		public List<CustomView> GetDefaultItems(
			EntityTypes entityType,
			string[] types = null)
		{
			return _customViewRepository.GetDefaultItems(entityType, types);
		}

		public void Remove(long id, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));
			
			// The repository is read directly instead of through Get, so the entity access check
			// is repeated here but Get's privacy check is not.
			var customView = _customViewRepository.Get(id, user.Id);

			if (customView == null) {
				throw new ApiException(ApiStatusCode.NotFound, "No views was found");
			}

            if (customView.EntityId is not null) {
				var entityId = customView.EntityId.Value;
                if (!HasRights(entityId, customView.EntityType, user)) {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to {customView.EntityType} {customView.EntityId}");
                }
            }

			// Default views and views without an entity can never be deleted through this method.
			if (customView.IsDefault || customView.EntityId is null) {
				throw new ApiException(ApiStatusCode.NotAcceptable, $"Cannot delete default view for {customView.EntityType} {customView.EntityId}");
            }


            if (customView.OwnerId != user.Id) {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You are not an owner of a custom view for {customView.EntityType} {customView.EntityId}");
            }

			_customViewRepository.Remove(id);
		}

		public void RemoveByEntity(long entityId, EntityTypes type, User user)
		{
			// Validation runs before the access check, so a zero id or Unknown type never reaches
			// HasRights.
			if (entityId < 1 || type == EntityTypes.Unknown) {
				throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
			}

			// Every user's views of the entity go, so the right to delete the entity is asked.
			if (!HasRights(entityId, type, user, AccessType.Delete)) {
				throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to {type} {entityId} ");
			}

			_customViewRepository.RemoveByEntity(entityId, type);
		}

		/// <summary>
		/// Projects and sprints are checked by the project access service; other types ask the
		/// general rights service for this one id and pass when any right comes back. Read is
		/// checked unless another AccessType is given.
		/// </summary>
		private bool HasRights(long entityId, EntityTypes entityType, User user, AccessType accessType = AccessType.Read)
		{
			if (entityType == EntityTypes.Project || entityType == EntityTypes.Sprint) {
				return _projectAccessRightService.HasRightToEntity(entityId, entityType, user, accessType);
			}

			var rights = _accessRightsService.GetRights(new List<long>() { entityId }, user, entityType, accessType);

			return rights.FastAny();
		}

		private void SetCustomViewName(ShortCustomView customView, string culture)
		{
			switch (customView.EntityType) {
				case EntityTypes.Project:
				case EntityTypes.Sprint: {
						// A stored view whose Type is not a ProjectDeskViewTypes name makes every
						// read path that names it throw.
						if (!Enum.TryParse<ProjectDeskViewTypes>(customView.Type, true, out ProjectDeskViewTypes viewType)) {
							throw new ApiException(ApiStatusCode.NotAcceptable, $"Incorrect type for {customView.EntityType}");
						}

						// Only default views with an empty name are renamed; names set by users
						// are kept.
						if (string.IsNullOrEmpty(customView.Name) && customView.IsDefault) {
							// A blank culture falls back to CultureConst.Default.
							var setting = string.IsNullOrWhiteSpace(culture) ? CultureConst.Default : culture;
							var messageSettings = _messageSettingsService.GetByKey(_projectViewTypeKey, setting);
							// If the setting is not valid JSON or lacks this type, the raw Type,
							// such as "timeline", is used as the name.
							if (JsonHelper.TryParseJson<Dictionary<ProjectDeskViewTypes, string>>(messageSettings, out var result) && result.TryGetValue(viewType, out var name)) {
								customView.Name = name;
							} else {
								customView.Name = customView.Type;
							}
						}
					}
					break;
			}
		}

		private CustomViewValueEntity CheckByProjectSettings(Contracts.Views.CustomView item)
		{
			var value = JsonConvert.DeserializeObject<CustomViewValueEntity>(item.Json);
			var projectId = item.EntityId;
			// For a sprint, EntityId is a sprint id, resolved to its root project or, failing
			// that, its project.
			if (item.EntityType == EntityTypes.Sprint && projectId != null) {
				var sprint = _projectSprintRepository.GetById(projectId.Value);
				if (sprint.RootProjectId != null) {
					projectId = sprint.RootProjectId.Value;
				} else {
					projectId = sprint.ProjectId;
				}
			}

			if (value is not null) {
				// DisplayedFields is made non-null so the dictionary filled in place below is the
				// one returned; when the JSON yields null, the result stays null.
				value.DisplayedFields ??= new Dictionary<string, GenericFieldView>();
			}

			if (projectId != null) {
				UpdateValueByProjectSettings(projectId.Value, value?.DisplayedFields);
			}

			return value;
		}

		/// <summary>
		/// Resolves the top-level project (RootProjectId first, otherwise the parentless project
		/// among the parent chain), then syncs the field entries. An unknown project leaves the
		/// values unchanged.
		/// </summary>
		private void UpdateValueByProjectSettings(long entityId, Dictionary<string, GenericFieldView> values)
		{
			var projectId = entityId;
			var project = _projectRepository
				.GetByIds(new List<long>() { projectId })
				.FirstOrDefault();

			if (project is not null) {
				if (project.RootProjectId is not null) {
					projectId = project.RootProjectId.Value;
				} else if (project.ParentId is not null) {
					var distinctParentId = _projectRepository.GetDistinctWithParents(new List<long> {
						project.ParentId.Value,
					});
					var projParent = _projectRepository.GetByIds(distinctParentId)?.FirstOrDefault(x => !x.ParentId.HasValue);

					project = projParent;
					projectId = project.Id;
				}
			} else {
				return;
			}

			// The Tags entry is visible only when the Labels feature is enabled for the resolved
			// project.
			var hasTagsField = _projectSettingsService.IsEnabledFeature(projectId, ProjectFeatures.Labels);
			if (values is null) {
				values = new Dictionary<string, GenericFieldView>();
			}

			// A new entry is appended: with three fields present it gets Order 3 and starts with
			// Display false.
			if (!values.ContainsKey("Tags")) {
				values.TryAdd("Tags", new GenericFieldView()
				{
					Order = values.Count,
					Display = false,
					IsVisible = hasTagsField
				});
			} else {
				values["Tags"].IsVisible = hasTagsField;
			}

			var hasCustomField = _projectSettingsService.IsEnabledFeature(projectId, ProjectFeatures.Attributes);

			var projectAttributes = _projectTaskAttributeRepository
				.Get(projectId)
				.ToList();
			var attributesIds = projectAttributes.Select(x => x.Id).ToList();
			// Numeric keys are read as attribute ids; those no longer among the project's
			// attributes are removed, while non-numeric keys such as "Tags" stay.
			var removeKeys = values.Keys.Where(key => int.TryParse(key, out int id) && !attributesIds.Contains(id)).ToList();
			foreach (var key in removeKeys) {
				values.Remove(key);
			}

			// Each attribute gets an entry keyed by its id text; existing entries keep Order and
			// Display and only follow the Attributes feature through IsVisible.
			foreach (var attribute in projectAttributes) {
				var attributeId = attribute.Id.ToString();
				if (!values.ContainsKey(attributeId)) {
					values.TryAdd(attributeId, new GenericFieldView()
					{
						Order = values.Count,
						Display = false,
						IsVisible = hasCustomField,
						DisplayName = attribute.Name
					});
				} else {
					values[attributeId].IsVisible = hasCustomField;
				}
			}
		}

		/// <summary>
		/// EntityTypes.Sprint gives "CustomView.Sprint.Default"; Save reads the initial Value of
		/// new views from this key.
		/// </summary>
		private static string GetDefaultEntityKey(EntityTypes entity)
		{
			return $"CustomView.{entity}.Default";
		}
	}
}
