using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Реализация сохраненных фильтров проектов.
    /// </summary>
    public sealed class ProjectSavedFilterService : IProjectSavedFilterService
    {
        private readonly IProjectSavedFilterRepository _repository;
        private readonly IProjectAccessRightService _projectAccessRightService;

        /// <summary>
        /// Максимальное количество сохраненных фильтров одного пользователя.
        /// </summary>
        public const int MaxFiltersPerUser = 100;

        /// <summary>
        /// Максимальное количество условий в одном фильтре.
        /// </summary>
        public const int MaxConditions = 50;

        /// <summary>
        /// Максимальная длина названия фильтра.
        /// </summary>
        public const int MaxNameLength = 256;

        /// <summary>
        /// Максимальная длина строки быстрого поиска.
        /// </summary>
        public const int MaxQueryLength = 4000;

        /// <summary>
        /// Максимальная длина названия поля в условии фильтра.
        /// </summary>
        public const int MaxFieldNameLength = 128;

        /// <summary>
        /// Максимальное количество проектов в общем фильтре.
        /// </summary>
        public const int MaxProjects = 100;

        /// <summary>
        /// Конструктор реализации сервиса сохраненных фильтров.
        /// </summary>
        /// <param name="repository">Репозиторий сохраненных фильтров.</param>
        /// <param name="projectAccessRightService">Сервис доступов к проектам.</param>
        public ProjectSavedFilterService(IProjectSavedFilterRepository repository,
                                         IProjectAccessRightService projectAccessRightService)
        {
            _repository = repository;
            _projectAccessRightService = projectAccessRightService;
        }

        /// <inheritdoc/>
        public List<ProjectSavedFilter> GetList(long? projectId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (projectId.HasValue)
            {
                // When a project is given, missing view rights on it fail the whole call instead
                // of returning an empty list.
                _projectAccessRightService.CheckRights(user, projectId.Value, AccessType.Read);
            }

            var entities = _repository.GetAvailable(user.CustomerId, user.Id, projectId);
            // Project ids of all candidate filters are gathered first so that access is checked
            // with one HasRights call instead of one per filter.
            var allProjectIds = entities.Where(x => x.ProjectIds != null)
                                        .SelectMany(x => x.ProjectIds)
                                        .Distinct()
                                        .ToList();
            var availableProjects = GetAccessible(user, allProjectIds, AccessType.Read);

            // A filter is listed only if the user can view every one of its projects; one missing
            // right hides the whole filter, and filters without projects always pass.
            return entities.Where(x => x.ProjectIds == null
                                      || x.ProjectIds.All(availableProjects.Contains))
                           .Select(x => ToModel(x, CanEdit(x, user)))
                           .ToList();
        }

        /// <inheritdoc/>
        public ProjectSavedFilter? Get(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var entity = GetReadable(id, user);
            return ToModel(entity, CanEdit(entity, user));
        }

        /// <inheritdoc/>
        public ProjectSavedFilter? Create(SaveProjectSavedFilterRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var name = Validate(request, user);
            // Checked after Validate, so an invalid request reports its validation error even when
            // the user is already at the limit of 100.
            if (_repository.CountByOwner(user.Id) >= MaxFiltersPerUser)
            {
                throw new ApiException(ApiStatusCode.Conflict, (int)ApiCustomStatusCode.SavedFilterValidationError,
                                       $"Saved filters limit exceeded: {MaxFiltersPerUser}");
            }

            // Passing 0 as the excluded id compares against all of the user's filters, since a new
            // filter has no id yet.
            EnsureUniqueName(user.Id, name, 0);

            var entity = new ProjectSavedFilterEntity
            {
                CustomerId = user.CustomerId,
                OwnerId = user.Id
            };
            Fill(entity, request, name);
            entity.Id = _repository.Insert(entity);

            // Reads the saved filter back through Get so the result goes through the same read
            // check and includes CanEdit and the stored timestamps.
            return Get(entity.Id, user);
        }

        /// <inheritdoc/>
        public ProjectSavedFilter? Update(long id, SaveProjectSavedFilterRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var current = GetEditable(id, user);
            var name = Validate(request, user);
            // Uniqueness is checked against the current owner, not the editing user, and the
            // filter itself is excluded so keeping the same name passes.
            EnsureUniqueName(current.OwnerId, name, id);

            if (current.OwnerId != user.Id && request.Visibility != ProjectSavedFilterVisibility.Project)
            {
                throw new ApiException(ApiStatusCode.IllegalOperation, (int)ApiCustomStatusCode.SavedFilterForbidden,
                                       $"User cannot change visibility of saved filter {id}");
            }

            Fill(current, request, name);
            _repository.Update(current);

            // Re-reading can fail with not-found if the editor changed projects to ones the editor
            // can edit but not view.
            return Get(id, user);
        }

        /// <inheritdoc/>
        public void Delete(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var current = GetEditable(id, user);
            _repository.Delete(current.Id);
        }

        /// <summary>
        /// Возвращает сохраненный фильтр, если пользователь имеет доступ к чтению к каждому проекту фильтра.
        /// </summary>
        /// <param name="id">Идентификатор фильтра.</param>
        /// <param name="user">Пользователь Storage.</param>
        /// <returns>Сохраненный фильтр.</returns>
        private ProjectSavedFilterEntity GetReadable(long id, User user)
        {
            var entity = _repository.Get(id, user.CustomerId);
            // A filter from another customer, a missing one and an unreadable one all give the
            // same not-found error, so callers cannot tell which case happened.
            if (entity == null || !CanRead(entity, user))
            {
                throw NotFound(id);
            }

            return entity;
        }

        /// <summary>
        /// Возвращает сохраненный фильтр для изменения.
        /// </summary>
        /// <param name="id">Идентификатор фильтра.</param>
        /// <param name="user">Пользователь Storage.</param>
        /// <returns>Сохраненный фильтр.</returns>
        private ProjectSavedFilterEntity GetEditable(long id, User user)
        {
            var entity = GetReadable(id, user);
            if (!CanEdit(entity, user))
            {
                throw new ApiException(ApiStatusCode.IllegalOperation, (int)ApiCustomStatusCode.SavedFilterForbidden,
                                       $"User cannot change saved filter {id}");
            }

            return entity;
        }

        /// <summary>
        /// Проверяет право чтения сохраненного фильтра.
        /// </summary>
        /// <param name="entity">Сохраненный фильтр.</param>
        /// <param name="user">Пользователь Storage.</param>
        /// <returns><c>true</c>, если чтение разрешено.</returns>
        private bool CanRead(ProjectSavedFilterEntity entity, User user)
        {
            var isShared = entity.Visibility == (int)ProjectSavedFilterVisibility.Project;
            // Private filters are readable only by their owner; for shared ones ownership is not
            // required, but the project check below still applies to everyone, the owner included.
            if (entity.OwnerId != user.Id && !isShared)
            {
                return false;
            }

            return HasAllProjectsRights(user, entity.ProjectIds, AccessType.Read);
        }

        /// <summary>
        /// Проверяет право изменения сохраненного фильтра.
        /// </summary>
        /// <param name="entity">Сохраненный фильтр.</param>
        /// <param name="user">Пользователь Storage.</param>
        /// <returns><c>true</c>, если пользователь является владельцем или может изменять каждый проект общего фильтра.</returns>
        private bool CanEdit(ProjectSavedFilterEntity entity, User user)
        {
            if (entity.OwnerId == user.Id)
            {
                return true;
            }

            // Non-owners may edit only shared filters, and only with UpdateHeader on every
            // attached project; a shared filter without projects is never editable by others.
            return entity.ProjectIds != null && entity.Visibility == (int)ProjectSavedFilterVisibility.Project &&
                   HasAllProjectsRights(user, entity.ProjectIds, AccessType.Write);
        }

        /// <summary>
        /// Проверяет, что пользователь имеет нужное право к каждому проекту фильтра.
        /// </summary>
        /// <param name="user">Пользователь Storage.</param>
        /// <param name="projectIds">Идентификаторы проектов фильтра.</param>
        /// <param name="accessType">Требуемый тип доступа.</param>
        /// <returns><c>true</c>, если доступ к проектам есть или фильтр личный.</returns>
        private bool HasAllProjectsRights(User user, ICollection<long>? projectIds, AccessType accessType)
        {
            // A null or empty list means the filter is tied to no project, so no project right is
            // required and the result is true.
            if (projectIds == null || projectIds.Count == 0)
            {
                return true;
            }

            var availableProjects = GetAccessible(user, projectIds, accessType);

            return projectIds.All(availableProjects.Contains);
        }

        /// <summary>
        /// Возвращает id проектов, доступных пользователю с требуемым правом.
        /// </summary>
        /// <param name="user">Пользователь Storage.</param>
        /// <param name="projectIds">Идентификаторы проверяемых проектов.</param>
        /// <param name="accessType">Требуемый тип доступа.</param>
        /// <returns>Идентификаторы доступных проектов.</returns>
        private HashSet<long> GetAccessible(User user, ICollection<long> projectIds, AccessType accessType)
        {
            // Returns early for an empty list so HasRights is not called with no ids.
            if (projectIds.Count == 0)
            {
                return new HashSet<long>();
            }

            return _projectAccessRightService.HasRights(user, projectIds, accessType)
                                             .Select(x => x.Id)
                                             .ToHashSet();
        }

        /// <summary>
        /// Проверяет входные данные и нормализует название фильтра.
        /// </summary>
        /// <param name="request">Запрос сохранения фильтра.</param>
        /// <param name="user">Пользователь Storage.</param>
        /// <returns>Нормализованное название фильтра.</returns>
        private string Validate(SaveProjectSavedFilterRequest request, User user)
        {
            if (request == null)
            {
                throw BadRequest("Empty request");
            }

            // The name is trimmed before the length check, so "  a  " is stored as "a" and
            // surrounding spaces do not count toward the 256 limit.
            var name = request.Name?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw BadRequest("Name is required");
            }

            if (name.Length > MaxNameLength)
            {
                throw BadRequest("Name is too long");
            }

            // Query length is not trimmed; a null query skips the check because the null
            // comparison is false.
            if (request.Query?.Length > MaxQueryLength)
            {
                throw BadRequest("Query is too long");
            }

            ValidateFilters(request);
            // The normalized ids are written back into the request, so ValidateVisibility and
            // later Fill see the de-duplicated list, and an empty list has already become null by
            // the time the shared check runs.
            request.ProjectIds = NormalizeProjectIds(request.ProjectIds);
            ValidateVisibility(request, user);

            return name;
        }

        /// <summary>
        /// Проверяет стандартные условия и ограничения фильтра.
        /// </summary>
        /// <param name="request">Запрос сохранения фильтра.</param>
        private static void ValidateFilters(SaveProjectSavedFilterRequest request)
        {
            var hasFilters = request.Filters != null && request.Filters.Count > 0;
            // A filter must carry either a non-blank query or at least one condition; both empty
            // is rejected.
            if (!hasFilters && string.IsNullOrWhiteSpace(request.Query))
            {
                throw BadRequest("Query or filters are required");
            }

            if (!hasFilters)
            {
                return;
            }

            // The null-forgiving operator is justified because hasFilters already proved Filters
            // is non-null.
            if (request.Filters!.Count > MaxConditions)
            {
                throw BadRequest("Too many filter conditions");
            }

            foreach (var condition in request.Filters)
            {
                // A null condition is reported with the same field-name message as a blank one.
                if (condition == null || string.IsNullOrWhiteSpace(condition.FieldName))
                {
                    throw BadRequest("Filter field name is required");
                }

                if (condition.FieldName.Length > MaxFieldNameLength)
                {
                    throw BadRequest("Filter field name is too long");
                }

                // Rejects numeric values outside the enum, which JSON binding can produce from
                // plain integers.
                if (!Enum.IsDefined(condition.Compare))
                {
                    throw BadRequest($"Unknown compare type {condition.Compare}");
                }
            }
        }

        /// <summary>
        /// Проверяет область видимости и права пользователя к прикрепленным проектам.
        /// </summary>
        /// <param name="request">Запрос сохранения фильтра.</param>
        /// <param name="user">Пользователь Storage.</param>
        private void ValidateVisibility(SaveProjectSavedFilterRequest request, User user)
        {
            if (!Enum.IsDefined(request.Visibility))
            {
                throw BadRequest($"Unknown visibility {request.Visibility}");
            }

            // Runs after normalization, so a shared filter whose ids were all zero, negative or
            // absent is rejected here, because NormalizeProjectIds turned that list into null.
            if (request.Visibility == ProjectSavedFilterVisibility.Project && request.ProjectIds == null)
            {
                throw BadRequest("Shared filter requires projects");
            }

            // Creating or sharing needs only view rights on each project, while other users need
            // UpdateHeader to edit a shared filter later.
            if (!HasAllProjectsRights(user, request.ProjectIds, AccessType.Read))
            {
                throw new ApiException(ApiStatusCode.IllegalOperation, (int)ApiCustomStatusCode.SavedFilterForbidden,
                                       "User does not have rights to all filter projects");
            }
        }

        /// <summary>
        /// Убирает дубликаты и невалидные идентификаторы из списка проектов.
        /// </summary>
        /// <param name="projectIds">Идентификаторы проектов фильтра.</param>
        /// <returns>Нормализованные идентификаторы проектов.</returns>
        private static List<long>? NormalizeProjectIds(ICollection<long>? projectIds)
        {
            if (projectIds == null)
            {
                return null;
            }

            // Ids of zero or below are dropped and repeats removed before counting, so [5, 5, 0,
            // 7] becomes [5, 7] and counts as 2 toward the limit of 100.
            var normalized = projectIds.Where(x => x > 0)
                                       .Distinct()
                                       .ToList();
            if (normalized.Count > MaxProjects)
            {
                throw BadRequest("Too many projects");
            }

            // An all-invalid list is stored as null, meaning no projects, rather than as an empty
            // array.
            return normalized.Count == 0 ? null : normalized;
        }

        /// <summary>
        /// Проверяет, что название фильтра не занято у того же владельца.
        /// </summary>
        /// <param name="ownerId">Идентификатор владельца.</param>
        /// <param name="name">Название фильтра.</param>
        /// <param name="excludeId">Идентификатор фильтра, который исключается из проверки.</param>
        private void EnsureUniqueName(long ownerId, string name, long excludeId)
        {
            if (_repository.ExistsByName(ownerId, name, excludeId))
            {
                throw new ApiException(ApiStatusCode.Conflict, (int)ApiCustomStatusCode.SavedFilterAlreadyExists,
                                       $"Saved filter '{name}' already exists");
            }
        }

        /// <summary>
        /// Заполняет сущность данными из запроса.
        /// </summary>
        /// <param name="entity">Сущность сохраненного фильтра.</param>
        /// <param name="request">Запрос сохранения фильтра.</param>
        /// <param name="name">Нормализованное название фильтра.</param>
        private static void Fill(ProjectSavedFilterEntity entity, SaveProjectSavedFilterRequest request, string name)
        {
            entity.Name = name;
            entity.ProjectIds = request.ProjectIds?.ToArray();
            entity.Query = request.Query;
            entity.Visibility = (int)request.Visibility;
            entity.Order = request.Order;
            // An empty condition list is stored as null so ToModel returns an empty list for both
            // cases.
            entity.Filters = request.Filters == null || request.Filters.Count == 0
                ? null
                : JsonConvert.SerializeObject(request.Filters);
        }

        /// <summary>
        /// Преобразует сущность в контрактную модель.
        /// </summary>
        /// <param name="entity">Сущность сохраненного фильтра.</param>
        /// <param name="canEdit">Признак возможности изменения.</param>
        /// <returns>Контрактная модель сохраненного фильтра.</returns>
        private static ProjectSavedFilter ToModel(ProjectSavedFilterEntity entity, bool canEdit)
        {
            return new ProjectSavedFilter
            {
                Id = entity.Id,
                OwnerId = entity.OwnerId,
                ProjectIds = entity.ProjectIds?.ToList() ?? new List<long>(),
                Name = entity.Name,
                Query = entity.Query,
                Filters = string.IsNullOrEmpty(entity.Filters)
                    ? new List<AdditionalTaskFilter>()
                    : JsonConvert.DeserializeObject<List<AdditionalTaskFilter>>(entity.Filters)!,
                Visibility = (ProjectSavedFilterVisibility)entity.Visibility,
                Order = entity.Order,
                CanEdit = canEdit,
                Created = entity.Created,
                Updated = entity.Updated
            };
        }

        /// <summary>
        /// Создает ошибку невалидных данных сохраненного фильтра.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <returns>Исключение контроллера.</returns>
        private static ApiException BadRequest(string message)
        {
            return new ApiException(ApiStatusCode.BadRequest, (int)ApiCustomStatusCode.SavedFilterValidationError,
                                    message);
        }

        /// <summary>
        /// Создает ошибку отсутствующего или недоступного фильтра.
        /// </summary>
        /// <param name="id">Идентификатор фильтра.</param>
        /// <returns>Исключение контроллера.</returns>
        private static ApiException NotFound(long id)
        {
            return new ApiException(ApiStatusCode.ObjectNotFound, (int)ApiCustomStatusCode.SavedFilterNotFound,
                                    $"Saved filter {id} not found");
        }
    }
}
