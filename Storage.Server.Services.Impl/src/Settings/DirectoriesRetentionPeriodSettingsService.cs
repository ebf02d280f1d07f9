/*
 * Reads, writes and deletes directory retention-period settings owned by either a customer or a
 * user, and turns each stored setting into a view that also lists settings on related directories.
 * Customer settings cover a global trash and a per-user trash. User settings cover the user's own
 * trash plus any number of selected directories, which are stored with DirectoryType.None. Upserts
 * look up trash directory ids in the document directory repository before writing. Every returned
 * setting passes through CreateView, which queries the hierarchy for parents and children and keys
 * any overlapping settings by a slash-joined path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Settings;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Settings.Entities.UserSetting;

namespace Storage.Server.Services.Impl.Settings
{
    public sealed class DirectoriesRetentionPeriodSettingsService : IDirectoriesRetentionPeriodSettingsService
    {
        private readonly IDirectoriesRetentionPeriodSettingsRepository _repository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

        public DirectoriesRetentionPeriodSettingsService(
            IDirectoriesRetentionPeriodSettingsRepository repository,
            IDocumentDirectoryRepository documentDirectoryRepository,
            IDirectoryHierarchyRepository directoryHierarchyRepository)
        {
            _repository = repository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _directoryHierarchyRepository = directoryHierarchyRepository;
        }

        /// <summary>
        /// Loads all customer-owned settings once and takes the first of each trash type. A type
        /// with no stored setting leaves its view null, because CreateView returns null for a
        /// missing setting.
        /// </summary>
        public CustomerClearDirectorySettingsView GetCustomerDirectoryRetentionPeriodSettingList(
            long customerId)
        {
            if (customerId <= 0)
            {
                throw new ArgumentException("CustomerId should be positive", nameof(customerId));
            }

            var settings = _repository.GetDirectoryRetentionPeriodSettingList(
                customerId,
                Contracts.EntityTypes.Customer);

            return new CustomerClearDirectorySettingsView
            {
                ClearGlobalTrashSettings = CreateView(settings.FirstOrDefault(s => s.DirectoryType == DirectoryType.GlobalTrash)),
                ClearUserTrashSettings = CreateView(settings.FirstOrDefault(s => s.DirectoryType == DirectoryType.Trash))
            };
        }

        /// <summary>
        /// Returns the repository result unchanged, after rejecting non-positive ids with
        /// ArgumentException.
        /// </summary>
        public DirectoryRetentionPeriodSetting GetCustomerDirectoryRetentionPeriodSetting(
            long customerId,
            long directoryId)
        {
            if (customerId <= 0)
            {
                throw new ArgumentException("CustomerId should be positive", nameof(customerId));
            }

            if (directoryId <= 0)
            {
                throw new ArgumentException("DirectoryId should be positive", nameof(directoryId));
            }

            var setting = _repository.GetDirectoryRetentionPeriodSetting(
                customerId,
                Contracts.EntityTypes.Customer,
                directoryId);

            return setting;
        }

        /// <summary>
        /// Each part of the request is optional. A null part is not written and its slot in the
        /// returned view stays null, so a caller can update one trash setting without touching the
        /// other.
        /// </summary>
        public CustomerClearDirectorySettingsView UpsertCustomerDirectoryRetentionPeriodSetting(
            long customerId,
            CustomerClearDirectorySettingsRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var result = new CustomerClearDirectorySettingsView();

            if (request.ClearGlobalTrashSettings != null)
            {
                // If the customer has no global trash directory, DirectoryId falls back to 0.
                // CreateView then skips the overlap lookup if the stored setting keeps that 0.
                var orgDirectory = _documentDirectoryRepository.GetOrganizationDirectory(customerId, DirectoryType.GlobalTrash);

                var clearGlobalTrashSetting = new DirectoryRetentionPeriodSetting
                {
                    OwnerId = customerId,
                    OwnerType = Contracts.EntityTypes.Customer,
                    DirectoryId = orgDirectory?.Id ?? 0,
                    DirectoryType = DirectoryType.GlobalTrash,
                    RetentionPeriod = request.ClearGlobalTrashSettings.RetentionPeriod,
                    NotificationPeriod = request.ClearGlobalTrashSettings.NotificationPeriod
                };
                result.ClearGlobalTrashSettings = CreateView(_repository.UpsertDirectoryRetentionPeriodSetting(
                    clearGlobalTrashSetting));
            }

            if (request.ClearUserTrashSettings != null)
            {
                // This setting is not bound to one directory here: DirectoryId is always 0, so
                // CreateView adds no overlap list unless the stored setting comes back with a
                // positive id.
                var clearUserTrashSetting = new DirectoryRetentionPeriodSetting
                {
                    OwnerId = customerId,
                    OwnerType = Contracts.EntityTypes.Customer,
                    DirectoryId = 0,
                    DirectoryType = DirectoryType.Trash,
                    RetentionPeriod = request.ClearUserTrashSettings.RetentionPeriod,
                    NotificationPeriod = request.ClearUserTrashSettings.NotificationPeriod
                };
                result.ClearUserTrashSettings = CreateView(_repository.UpsertDirectoryRetentionPeriodSetting(
                    clearUserTrashSetting));
            }

            return result;
        }

        public bool DeleteCustomerDirectoryRetentionPeriodSetting(long customerId, long directoryId)
        {
            if (customerId <= 0)
            {
                throw new ArgumentException("CustomerId should be positive", nameof(customerId));
            }

            if (directoryId <= 0)
            {
                throw new ArgumentException("DirectoryId should be positive", nameof(directoryId));
            }

            return _repository.DeleteDirectoryRetentionPeriodSetting(
                customerId,
                Contracts.EntityTypes.Customer,
                directoryId);
        }

        /// <summary>
        /// The trash setting is the first Trash entry, and every DirectoryType.None entry is
        /// returned as a selected-directory setting. Each of those with a positive DirectoryId gets
        /// its own hierarchy lookup, so n selected directories can cause up to n sets of queries.
        /// </summary>
        public UserClearDirectorySettingsView GetUserDirectoryRetentionPeriodSettingList(
            long userId)
        {
            if (userId <= 0)
            {
                throw new ArgumentException("UserId should be positive", nameof(userId));
            }

            var settings = _repository.GetDirectoryRetentionPeriodSettingList(
                userId,
                Contracts.EntityTypes.User);

            return new UserClearDirectorySettingsView
            {
                ClearTrashSettings = CreateView(settings.FirstOrDefault(s => s.DirectoryType == DirectoryType.Trash)),
                CleanSelectedDirectoriesSettings = settings
                    .Where(s => s.DirectoryType == DirectoryType.None)
                    .Select(CreateView)
                    .ToList()
            };
        }

        /// <summary>
        /// As in the customer variant, a null part of the request is skipped and its slot in the
        /// result stays null.
        /// </summary>
        public UserClearDirectorySettingsView UpsertUserDirectoryRetentionPeriodSetting(
            long userId,
            UserClearDirectorySettingsRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var result = new UserClearDirectorySettingsView();

            if (request.ClearTrashSettings != null)
            {
                var userTrash = _documentDirectoryRepository.GetUserDirectory(userId, DirectoryType.Trash);

                var clearTrashSettings = new DirectoryRetentionPeriodSetting
                {
                    OwnerId = userId,
                    OwnerType = Contracts.EntityTypes.User,
                    DirectoryId = userTrash?.Id ?? 0,
                    DirectoryType = DirectoryType.Trash,
                    RetentionPeriod = request.ClearTrashSettings.RetentionPeriod,
                    NotificationPeriod = request.ClearTrashSettings.NotificationPeriod
                };
                result.ClearTrashSettings = CreateView(_repository.UpsertDirectoryRetentionPeriodSetting(
                    clearTrashSettings));
            }

            // A non-null list is treated as the full desired set of selected-directory settings.
            // Entries in it are upserted, and stored ones missing from it are deleted afterward,
            // so an empty list removes every stored selected-directory setting.
            if (request.CleanSelectedDirectoriesSettings != null)
            {
                // Maps each stored selected-directory id to false, and the loop below flips the
                // ids it sees to true; ids still false afterward are obsolete. ToDictionary throws
                // if two stored settings share a DirectoryId.
                var presentSettingsDict = _repository
                    .GetDirectoryRetentionPeriodSettingList(userId, Contracts.EntityTypes.User)
                    .Where(s => s.DirectoryType == DirectoryType.None)
                    .ToDictionary(x => x.DirectoryId, _ => false);

                var items = new List<DirectoryRetentionPeriodSettingView>();

                // Every request entry is upserted whether it exists or not; an id absent from the
                // dictionary is simply a new setting. Example: with stored ids {5, 7} and request
                // ids {7, 9}, 7 is marked true, 9 is added, and 5 stays false and is deleted
                // below.
                foreach (var setting in request.CleanSelectedDirectoriesSettings)
                {
                    if (presentSettingsDict.ContainsKey(setting.DirectoryId))
                    {
                        presentSettingsDict[setting.DirectoryId] = true;
                    }

                    var retentionDirectorySetting = new DirectoryRetentionPeriodSetting
                    {
                        OwnerId = userId,
                        OwnerType = Contracts.EntityTypes.User,
                        DirectoryId = setting.DirectoryId,
                        DirectoryType = DirectoryType.None,
                        RetentionPeriod = setting.RetentionPeriod,
                        NotificationPeriod = setting.NotificationPeriod
                    };
                    items.Add(CreateView(_repository.UpsertDirectoryRetentionPeriodSetting(retentionDirectorySetting)));
                }

                var obsoleteSettings = presentSettingsDict.Where(s => s.Value == false).ToList();

                if (obsoleteSettings.FastAny())
                {
                    foreach (var obsoleteSetting in obsoleteSettings)
                    {
                        _repository.DeleteDirectoryRetentionPeriodSetting(
                            userId, Contracts.EntityTypes.User, obsoleteSetting.Key);
                    }
                }
                result.CleanSelectedDirectoriesSettings = items;
            }

            return result;
        }

        public bool DeleteUserDirectoryRetentionPeriodSetting(long userId, long directoryId)
        {
            if (userId <= 0)
            {
                throw new ArgumentException("UserId should be positive", nameof(userId));
            }

            if (directoryId <= 0)
            {
                throw new ArgumentException("DirectoryId should be positive", nameof(directoryId));
            }

            return _repository.DeleteDirectoryRetentionPeriodSetting(userId,
                Contracts.EntityTypes.User, directoryId);
        }

        /// <summary>
        /// Collects this owner's settings on ancestors and descendants of directoryId and maps a
        /// readable path for each one to its RetentionPeriod. Union removes duplicate entries under
        /// default equality. An empty hierarchy, or one with no matching settings, yields an empty
        /// dictionary rather than null.
        /// </summary>
        public Dictionary<string, ClearDirectoryPeriods> 
            GetHierarchyOverlappingSettings(long directoryId, long ownerId, Contracts.EntityTypes ownerType)
        {
            var parentDirectory = _directoryHierarchyRepository.GetParents(directoryId);
            var childDirectory = _directoryHierarchyRepository.GetChildren(directoryId);

            var directories = parentDirectory.Union(childDirectory).ToList();
            
            if (directories.Count == 0)
            {
                return new Dictionary<string, ClearDirectoryPeriods>();
            }

            var settings = _repository.GetSettingsForDirectories(directories, ownerId, ownerType);

            if (settings.Count == 0)
            {
                return new Dictionary<string, ClearDirectoryPeriods>();
            }

            var dirIds = settings.Select(s => s.DirectoryId).ToList();

            // Fetches parent chains only for directories that carry a setting; BuildPath walks
            // these chains to form each key.
            var dirsForPath = _documentDirectoryRepository.GetParents(dirIds);

            var result = new Dictionary<string, ClearDirectoryPeriods>();

            foreach (var setting in settings)
            {
                // Because this uses indexer assignment, if two settings produce the same path the
                // later one wins instead of throwing.
                result[BuildPath(setting.DirectoryId, dirsForPath)] = setting.RetentionPeriod;
            }

            return result;
        }

        /// <summary>
        /// Returns null for a missing setting, so list lookups can pass FirstOrDefault results
        /// straight in. Only a positive DirectoryId triggers GetHierarchyOverlappingSettings, which
        /// queries the hierarchy, settings and directory repositories.
        /// </summary>
        private DirectoryRetentionPeriodSettingView CreateView(
            DirectoryRetentionPeriodSetting? setting)
        {
            if (setting == null)
            {
                return null;
            }

            return new DirectoryRetentionPeriodSettingView
            {
                Setting = setting,
                OverlappingSettings = setting.DirectoryId > 0 
                    ? GetHierarchyOverlappingSettings(setting.DirectoryId, setting.OwnerId, setting.OwnerType)
                    : null
            };
        }

        /// <summary>
        /// Walks from the directory up through its Parent links, inserting each name at the front
        /// so the root comes first. Example: directory C with parent B under root A gives "/A/B/C".
        /// If the id is not in the list, the bare id formatted with the invariant culture is used,
        /// e.g. "42".
        /// </summary>
        private static string BuildPath(long directoryId, List<DirectoryShortParent> directories)
        {
            var current = directories.FirstOrDefault(d => d.Id == directoryId);
            if (current == null)
            {
                return directoryId.ToString(CultureInfo.InvariantCulture);
            }

            var parts = new List<string>();
            var dir = current;
            // The loop stops only at a null Parent, so it relies on each chain ending at a root.
            while (dir != null)
            {
                parts.Insert(0, dir.Name);
                dir = dir.Parent;
            }

            return "/" + string.Join("/", parts);
        }
    }
}
