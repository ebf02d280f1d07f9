/*
 * Stores and serves per-user absence records within the caller's customer: it lists them for a
 * date window, and it creates, updates and deletes them. Every write first passes an edit check.
 * The caller may change absences of himself, of users with any position whose ParentUserId is the
 * caller, or of anyone if he is an administrator of his customer. List works out that editable set
 * once for all returned rows and stamps each model's CanEdit from it. Create and Update validate
 * the request, copy it into the entity through Fill, and return a model with CanEdit set to true.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed class UserAbsenceService : IUserAbsenceService
    {
        /// <summary>Maximum length of a single absence in days.</summary>
        public const int MaxDays = 366;

        /// <summary>Maximum length of a filtering period in days.</summary>
        public const int MaxPeriodDays = 800;

        /// <summary>Maximum length of the comment.</summary>
        public const int MaxCommentLength = 1000;

        private readonly IUserAbsenceRepository _repository;

        private readonly IUserService _userService;

        private readonly IUserPositionsService _userPositionsService;

        public UserAbsenceService(IUserAbsenceRepository repository, IUserService userService, IUserPositionsService userPositionsService)
        {
            _repository = repository;
            _userService = userService;
            _userPositionsService = userPositionsService;
        }

        /// <summary>
        /// Returns absences of the organization, intersecting <paramref name="from"/>..<paramref name="to"/>
        /// </summary>
        public List<UserAbsence> List(DateTime from, DateTime to, ICollection<long> userIds, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Only the date parts are compared, so a start and end on the same day with the end
            // earlier in time is still accepted.
            if (to.Date < from.Date)
                throw BadRequest("Period end is before start");
            // A span of exactly 800 days passes and 801 days fails, because the check is strictly
            // greater than.
            if ((to.Date - from.Date).TotalDays > MaxPeriodDays)
                throw BadRequest("Period is too long");

            // Non-positive ids and duplicates are dropped. If nothing remains, or no ids were
            // given, null is passed to the repository instead of an empty list.
            var filterUserIds = userIds?.Where(x => x > 0)
                .Distinct().ToList();
            var entities = _repository.Get(user.CustomerId,
                filterUserIds?.Count > 0 ? filterUserIds : null, from, to);
            // Verify, which users are accessible for editing through the positions tree once for the whole set.
            var editable = GetEditableUserIds(entities.Select(x => x.UserId).Distinct().ToList(), user);

            // Each row's CanEdit is a lookup in the precomputed set, so the permission check runs
            // once per List call rather than once per row.
            return entities.Select(x => ToModel(x, editable.Contains(x.UserId))).ToList();
        }

        /// <summary>
        /// Creates an absence. Only an employee or a user, who manages him through the positions tree, can create it for him.
        /// </summary>
        public UserAbsence Create(SaveUserAbsenceRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Validate checks the fields and also that the caller may edit the absence's subject
            // user, so Create needs no separate permission call.
            Validate(request, user);

            // AuthorId is set only here; Fill never touches it, so updates keep the original
            // author.
            var entity = new UserAbsenceEntity
            {
                CustomerId = user.CustomerId,
                AuthorId = user.Id
            };
            Fill(entity, request);
            // The stored Id comes from Insert's return value, so the returned model carries the
            // new key.
            entity.Id = _repository.Insert(entity);

            return ToModel(entity, true);
        }

        /// <summary>
        /// Updates an absence. Only an employee or his supervisor can update it.
        /// </summary>
        public UserAbsence Update(long id, SaveUserAbsenceRequest request, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            // GetEditable checks rights over the currently stored user, then Validate checks
            // rights over request.UserId. Moving an absence to another user therefore needs edit
            // rights over both.
            var entity = GetEditable(id, user);
            Validate(request, user);
            Fill(entity, request);
            _repository.Update(entity);

            return ToModel(entity, true);
        }

        /// <summary>
        /// Deletes an absence. Only an employee or his supervisor can delete it.
        /// </summary>
        public void Delete(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            var entity = GetEditable(id, user);
            _repository.Delete(entity.Id);
        }

        /// <summary>
        /// Определяет, какие сотрудники доступны пользователю для создания и редактирования отсутствий:
        /// в системе — все, в организации — он сам и сотрудники из поддерева позиций, на которых он сидит
        /// </summary>
        public HashSet<long> GetEditableUserIds(ICollection<long> userIds, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            // A null or empty input yields an empty set without any position lookup.
            if (userIds == null || userIds.Count == 0)
                return [];

            // Administrators get every requested id back, with duplicates collapsed by the set.
            if (IsAdmin(user))
                return [.. userIds];

            // The caller himself is always editable and is kept out of the position query.
            var result = userIds.Where(x => x == user.Id).ToHashSet();
            var anotherUserIds = userIds.Where(x => x != user.Id).ToList();

            var positions = _userPositionsService.GetPositions(anotherUserIds);
            foreach (var (userId, userPositions) in positions)
            {
                // A user counts as editable when any of his positions has ParentUserId equal to
                // the caller; users with a null position list are skipped.
                if (userPositions != null && userPositions.Any(x => x.ParentUserId == user.Id))
                    result.Add(userId);
            }
            return result;
        }

        private UserAbsenceEntity GetEditable(long id, User user)
        {
            // The lookup is scoped to the caller's customer, so another customer's absence id
            // reads as not found rather than forbidden.
            var entity = _repository.Get(id, user.CustomerId)
                ?? throw new ApiException(ApiStatusCode.NotFound, 51001, $"Absence {id} not found");
            EnsureCanEdit(entity.UserId, user);

            return entity;
        }

        private void Validate(SaveUserAbsenceRequest request, User user)
        {
            if (request == null)
                throw BadRequest("Empty request");
            if (request.UserId <= 0)
                throw BadRequest("UserId is required");
            if (!Enum.IsDefined(request.Type))
                throw BadRequest($"Unknown absence type {request.Type}");
            if (request.StartDate == default || request.EndDate == default)
                throw BadRequest("Dates are required");
            if (request.EndDate.Date < request.StartDate.Date)
                throw BadRequest("EndDate is before StartDate");
            // Whole-day difference must stay below 366: an end 365 days after the start (366
            // calendar days inclusive) passes, while an end 366 days after fails.
            if ((request.EndDate.Date - request.StartDate.Date).TotalDays >= MaxDays)
                throw BadRequest("Absence is too long");
            if (request.HoursPerDay is < 0.5m or > 24)
                throw BadRequest("HoursPerDay must be in 0.5..24");
            if (request.Comment?.Length > MaxCommentLength)
                throw BadRequest("Comment is too long");

            // The subject user must exist and belong to the caller's customer. A user from another
            // customer gets the same not-found error as a missing one.
            var subjectUser = _userService.Get(new UserListConditions
            {
                Ids = [request.UserId],
                Count = 1
            }).FirstOrDefault();
            if (subjectUser == null || subjectUser.CustomerId != user.CustomerId)
                throw new ApiException(ApiStatusCode.NotFound, 51001,
                    $"User {request.UserId} not found");
            EnsureCanEdit(request.UserId, user);
        }

        private void EnsureCanEdit(long userId, User user)
        {
            // Reuses the batch permission check with a one-element list, so single-item and list
            // paths share one rule.
            if (GetEditableUserIds([userId], user).Contains(userId))
                return;

            throw new ApiException(ApiStatusCode.NotAcceptable, 51006,
                $"User cannot change absences of user {userId}");
        }

        private static bool IsAdmin(User user) => user.IsAdmin(user.CustomerId);

        private static void Fill(UserAbsenceEntity entity, SaveUserAbsenceRequest request)
        {
            entity.UserId = request.UserId;
            entity.Type = (int)request.Type;
            entity.StartDate = request.StartDate.Date;
            entity.EndDate = request.EndDate.Date;
            entity.HoursPerDay = request.HoursPerDay;
            // Whitespace-only comments are stored as null, and others are trimmed. The length
            // limit in Validate is checked before trimming.
            entity.Comment = string.IsNullOrWhiteSpace(request.Comment) ? null : request.Comment.Trim();
        }

        /// <summary>
        /// CanEdit is supplied by the caller, because the entity holds no permission data.
        /// </summary>
        public static UserAbsence ToModel(UserAbsenceEntity entity, bool canEdit) => new()
        {
            Id = entity.Id,
            UserId = entity.UserId,
            Type = (UserAbsenceType)entity.Type,
            StartDate = entity.StartDate.Date,
            EndDate = entity.EndDate.Date,
            HoursPerDay = entity.HoursPerDay,
            Comment = entity.Comment,
            AuthorId = entity.AuthorId,
            CanEdit = canEdit
        };

        private static ApiException BadRequest(string message) => new(ApiStatusCode.BadRequest,
            51027, message);
    }
}
