/*
 * Manages capacity settings for a root project and computes sprint capacity from them. The
 * settings are default hours per day, focus factor, unmatched mode, and position and member rules.
 * Settings are read and written against the root project that GetRoot finds, after rights checks
 * through the access-right service. GetSprintCapacity collects candidate users from sprint
 * performers, project participants, stored rules and any snapshot, and freezes a snapshot on its
 * first call on or after the sprint start date. It then passes candidates, rules, calendar days
 * and absences to ProjectCapacityCalculator. Each save or reset method writes through the
 * repository and returns a fresh read, so callers receive the recomputed view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Projects;

public sealed class ProjectCapacityService : IProjectCapacityService
{
    private readonly IProjectCapacityRepository _repository;
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IProjectSprintRepository _sprintRepository;
    private readonly IUserAccessRightsRepository _userAccessRightsRepository;
    private readonly IUserService _userService;
    private readonly IUserPositionsService _userPositionsService;
    private readonly IUserAbsenceRepository _absenceRepository;
    private readonly IWorkCalendarRepository _calendarRepository;
    private readonly IUserAbsenceService _absenceService;

    /// <summary>
    /// These limits are checked after duplicate keys are merged, so a request may carry more raw
    /// entries than these counts as long as its distinct keys stay within them. MaxPositionLength
    /// applies to the trimmed name.
    /// </summary>
    public const int MaxPositionRules = 500;
    public const int MaxMemberRules = 2000;
    public const int MaxPositionLength = 512;
    /// <summary>
    /// Clock behind the "today" value in GetSprintCapacity. Only its date part is used, and it is
    /// compared with the sprint start date when deciding whether to freeze a snapshot.
    /// </summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public ProjectCapacityService(
        IProjectCapacityRepository repository,
        IProjectAccessRightService projectAccessRightService,
        IProjectSprintRepository sprintRepository,
        IUserAccessRightsRepository userAccessRightsRepository,
        IUserService userService,
        IUserPositionsService userPositionsService,
        IUserAbsenceRepository absenceRepository,
        IWorkCalendarRepository calendarRepository,
        IUserAbsenceService absenceService)
    {
        _repository = repository;
        _projectAccessRightService = projectAccessRightService;
        _sprintRepository = sprintRepository;
        _userAccessRightsRepository = userAccessRightsRepository;
        _userService = userService;
        _userPositionsService = userPositionsService;
        _absenceRepository = absenceRepository;
        _calendarRepository = calendarRepository;
        _absenceService = absenceService;
    }

    /// <summary>
    /// Read access is checked on the requested project, but everything is loaded from its root, so
    /// a child project shows its root's settings. With no stored settings row, defaults of 8 hours,
    /// focus 100 and mode 0 are reported with IsConfigured false.
    /// </summary>
    public ProjectCapacitySettings GetSettings(long projectId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        Project project = _projectAccessRightService.CheckRights(user, projectId, AccessType.Read);
        Project root = GetRoot(project, user);

        var settings = _repository.GetSettings(root.Id);
        var positionRules = _repository.GetPositionRules(root.Id);
        var memberRules = _repository.GetMembers(root.Id);
        HashSet<long> participants = GetParticipants(root);
        // For each root participant, positions are normalized, ones that normalize to null are
        // dropped, and repeats for the same user collapse to one. The results are then grouped
        // across users by normalized key, so UsersCount counts distinct holders. The shown name is
        // the trimmed text of the first occurrence. Example: two users whose positions share a key
        // produce one entry with UsersCount 2.
        List<ProjectCapacityPosition> positions = _userPositionsService
            .GetPositions(participants.ToList())
            .SelectMany(x => x.Value
                .Select(p => p.Position)
                .Where(p => ProjectCapacityCalculator.NormalizePosition(p) != null)
                .Select(p => ProjectCapacityCalculator.NormalizePosition(p))
                .GroupBy(p => p)
                .Select(g => (Key: g.Key, Name: g.First().Trim(), UserId: x.Key)))
            .GroupBy(x => x.Key)
            .Select(g => new ProjectCapacityPosition
            {
                PositionName = g.First().Name,
                UsersCount = g.Select(x => x.UserId).Distinct().Count()
            })
            .ToList();
        // Rules for positions nobody currently holds are appended with UsersCount left at its
        // default, so a saved rule still appears among the available positions.
        var keys = positions.Select(x => ProjectCapacityCalculator.NormalizePosition(x.PositionName)).ToHashSet();
        positions.AddRange(positionRules
            .Where(x => !keys.Contains(x.PositionKey))
            .Select(x => new ProjectCapacityPosition { PositionName = x.PositionName }));

        // AvailablePositions is sorted by name, case-insensitively, under the current culture.
        var result = new ProjectCapacitySettings
        {
            ProjectId = root.Id,
            IsConfigured = settings != null,
            CanEdit = CanEdit(root, user),
            HoursPerDay = settings?.HoursPerDay ?? 8,
            FocusFactor = settings?.FocusFactor ?? 100,
            UnmatchedMode = (ProjectCapacityUnmatchedMode)(settings?.UnmatchedMode ?? 0),
            Positions = positionRules.Select(x => new ProjectCapacityPositionRule
            {
                PositionName = x.PositionName,
                IsIncluded = x.IsIncluded,
                Allocation = x.Allocation
            }).ToList(),
            Members = memberRules.Select(x => new ProjectCapacityMemberRule
            {
                UserId = x.UserId,
                IsIncluded = x.IsIncluded,
                Allocation = x.Allocation,
                HoursPerDay = x.HoursPerDay
            }).ToList(),
            AvailablePositions = positions.OrderBy(x => x.PositionName, StringComparer.CurrentCultureIgnoreCase).ToList()
        };
        return result;
    }

    /// <summary>
    /// Read access on the requested project is checked first, then write access on the root,
    /// because settings exist only at root level. Hours must be 0.5..24, focus 1..100 and the mode
    /// a defined enum value. Each failure throws a BadRequest ApiException before anything is
    /// written.
    /// </summary>
    public ProjectCapacitySettings SaveSettings(long projectId, SaveProjectCapacitySettingsRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (request == null)
            throw BadRequest("Empty request");

        Project project = _projectAccessRightService.CheckRights(user, projectId, AccessType.Read);
        Project root = GetRoot(project, user);
        _projectAccessRightService.CheckRights(user, root.Id, AccessType.Write);
        ValidateHours(request.HoursPerDay);
        if (request.FocusFactor < 1 || request.FocusFactor > 100)
            throw BadRequest("FocusFactor must be in 1..100");
        if (!Enum.IsDefined(request.UnmatchedMode))
            throw BadRequest($"Unknown unmatched mode {request.UnmatchedMode}");

        // Rule normalization can also throw, and it runs before Save, so a rejected rule leaves
        // the stored settings as they were.
        var positions = NormalizePositionRules(root.Id, request.Positions);
        var members = NormalizeMemberRules(root.Id, request.Members);
        _repository.Save(new ProjectCapacitySettingsEntity
        {
            ProjectId = root.Id,
            CustomerId = root.CustomerId,
            HoursPerDay = request.HoursPerDay,
            FocusFactor = request.FocusFactor,
            UnmatchedMode = (int)request.UnmatchedMode,
            UpdatedBy = user.Id
        }, positions, members);
        // The response is re-read with the original projectId, so it carries the recomputed
        // AvailablePositions and CanEdit.
        return GetSettings(projectId, user);
    }

    /// <summary>
    /// Position and member rules are loaded only when the root has settings. Otherwise the
    /// calculator gets empty project rules, while sprint-level rules and any snapshot still apply.
    /// </summary>
    public ProjectSprintCapacity GetSprintCapacity(long sprintId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var ctx = GetSprint(sprintId, user, AccessType.Read);
        ProjectSprint sprint = ctx.Sprint;
        Project project = ctx.Project;
        Project root = ctx.Root;

        var settings = _repository.GetSettings(root.Id);
        var positionRules = settings == null
            ? new List<ProjectCapacityPositionRuleEntity>()
            : _repository.GetPositionRules(root.Id);
        var memberRules = settings == null
            ? new List<ProjectCapacityMemberEntity>()
            : _repository.GetMembers(root.Id);
        var sprintRules = _repository.GetSprintMembers(sprint.Id);
        HashSet<long> performers = _repository.GetSprintPerformerIds(sprintId).ToHashSet();
        // For a sprint of a child project, participants of both that project and its root are
        // counted.
        HashSet<long> participants = GetParticipants(project);
        if (root.Id != project.Id)
            participants.UnionWith(GetParticipants(root));

        var snapshot = _repository.GetSnapshot(sprint.Id);
        var snapshotMembers = snapshot == null ? new List<SprintCapacitySnapshotMemberEntity>() : _repository.GetSnapshotMembers(sprint.Id);
        // Every source of user ids is merged, non-positive ids are removed and duplicates dropped,
        // so each user is fetched once.
        List<long> ids = performers
            .Concat(participants)
            .Concat(memberRules.Select(x => x.UserId))
            .Concat(sprintRules.Select(x => x.UserId))
            .Concat(snapshotMembers.Select(x => x.UserId))
            .Where(x => x > 0)
            .Distinct()
            .ToList();

        // The user service is not called when there are no ids, and null entries in its result are
        // discarded.
        List<User> users = ids.Count == 0
            ? new List<User>()
            : _userService.Get(new UserListConditions
            {
                Ids = ids,
                Count = ids.Count
            }).Where(x => x != null).ToList();
        Dictionary<long, List<UserPositionItem>> positions = _userPositionsService.GetPositions(ids);
        // Users with blocked access are left out unless they have tasks in this sprint, so a
        // blocked performer still appears. Position strings are trimmed, blanks are removed and
        // exact duplicates dropped; Distinct here is ordinal and case-sensitive.
        var candidates = users
            .Where(x => performers.Contains(x.Id) || !x.IsAccessBlocked)
            .Select(x => new ProjectCapacityCalculator.Candidate
            {
                UserId = x.Id,
                Name = x.Name,
                HasTasks = performers.Contains(x.Id),
                IsParticipant = participants.Contains(x.Id),
                Positions = positions.TryGetValue(x.Id, out var at)
                    ? at.Select(p => p.Position?.Trim()).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList()
                    : new List<string>()
            })
            .ToList();

        var context = new ProjectCapacityCalculator.SprintContext
        {
            Settings = settings,
            PositionRules = positionRules,
            MemberRules = memberRules,
            SprintRules = sprintRules,
            Start = sprint.StartDate,
            End = sprint.EndDate,
            Today = UtcNow().Date
        };

        // The first call with no snapshot, on or after the sprint start date, freezes member
        // values through ResolveByProject. context.Snapshot is still unset at this point, so only
        // project and sprint rules feed the result. Without settings, the snapshot stores 8 hours
        // and focus 100.
        if (snapshot == null && sprint.StartDate.HasValue && context.Today >= sprint.StartDate.Value.Date)
        {
            var newSnapshot = new SprintCapacitySnapshotEntity
            {
                SprintId = sprint.Id,
                HoursPerDay = settings?.HoursPerDay ?? 8,
                FocusFactor = settings?.FocusFactor ?? 100,
                CreatedBy = user.Id
            };
            var newMembers = candidates
                .Select(x =>
                {
                    var item = ProjectCapacityCalculator.ResolveByProject(x, context);
                    item.SprintId = sprint.Id;
                    return item;
                })
                .ToList();
            // The snapshot is read back rather than taken from newSnapshot, so the response
            // reflects whatever the repository holds after the attempt. If none exists, snapshot
            // members stay empty and IsFrozen is false.
            _repository.TryCreateSnapshot(newSnapshot, newMembers);
            snapshot = _repository.GetSnapshot(sprint.Id);
            snapshotMembers = snapshot == null ? new List<SprintCapacitySnapshotMemberEntity>() : _repository.GetSnapshotMembers(sprint.Id);
        }

        context.Snapshot = snapshot;
        context.SnapshotMembers = snapshotMembers;
        List<WorkCalendarDayEntity> calendar = new List<WorkCalendarDayEntity>();
        List<UserAbsenceEntity> absences = new List<UserAbsenceEntity>();
        // Calendar days and absences are loaded only when both dates exist and end is not before
        // start; otherwise the calculator receives empty lists. Absences are queried only when
        // there is at least one candidate.
        if (sprint.StartDate.HasValue && sprint.EndDate.HasValue && sprint.EndDate.Value >= sprint.StartDate.Value)
        {
            calendar = _calendarRepository.Get(root.CustomerId, sprint.StartDate.Value, sprint.EndDate.Value);
            if (candidates.Count > 0)
                absences = _absenceRepository.Get(root.CustomerId, candidates.Select(x => x.UserId).ToList(), sprint.StartDate.Value, sprint.EndDate.Value);
        }

        context.Calendar = calendar;
        context.Absences = absences;
        ProjectCapacityCalculator.SprintResult summary = ProjectCapacityCalculator.Calculate(candidates, context);
        // After calculation, each member gets its own absences from the loaded range as models,
        // plus an edit flag from the absence service. Members with no absences get an empty list.
        HashSet<long> editable = _absenceService.GetEditableUserIds(candidates.Select(x => x.UserId).ToList(), user);
        Dictionary<long, List<UserAbsenceEntity>> absenceByUser = absences
            .GroupBy(x => x.UserId)
            .ToDictionary(x => x.Key, x => x.ToList());
        foreach (ProjectCapacityMember member in summary.Members)
        {
            member.CanEditAbsences = editable.Contains(member.UserId);
            member.Absences = absenceByUser.TryGetValue(member.UserId, out var userAbsences)
                ? userAbsences.Select(x => UserAbsenceService.ToModel(x, member.CanEditAbsences)).ToList()
                : new List<UserAbsence>();
        }

        // Totals are summed from the per-member values. IsFrozen and FrozenAt describe the
        // snapshot as read back above.
        return new ProjectSprintCapacity
        {
            SprintId = sprint.Id,
            ProjectId = root.Id,
            StartDate = sprint.StartDate,
            EndDate = sprint.EndDate,
            Available = summary.Available,
            WorkingDays = summary.WorkingDays,
            RemainingWorkingDays = summary.RemainingWorkingDays,
            HoursPerDay = summary.HoursPerDay,
            FocusFactor = summary.FocusFactor,
            IsConfigured = settings != null,
            CanEdit = CanEdit(root, user),
            IsFrozen = snapshot != null,
            FrozenAt = snapshot?.Created,
            CalendarDays = calendar.Select(WorkCalendarService.ToModel).ToList(),
            Members = summary.Members,
            TotalCapacity = summary.Members.Sum(x => x.Capacity),
            TotalRemainingCapacity = summary.Members.Sum(x => x.RemainingCapacity)
        };
    }

    /// <summary>
    /// Write access on the root is required. NormalizeMemberRules is reused with projectId 0 only
    /// for its validation and merging, because the ProjectId it sets is not copied into the sprint
    /// entities. A rule with IsIncluded, Allocation and HoursPerDay all null removes that user from
    /// the saved list.
    /// </summary>
    public ProjectSprintCapacity SaveSprintMembers(long sprintId, SaveSprintCapacityMembersRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (request == null)
            throw BadRequest("Empty request");

        var ctx = GetSprint(sprintId, user, AccessType.Write);
        ProjectSprint sprint = ctx.Sprint;

        var members = NormalizeMemberRules(0, request.Members)
            .Select(x => new SprintCapacityMemberEntity
            {
                SprintId = sprint.Id,
                UserId = x.UserId,
                IsIncluded = x.IsIncluded,
                Allocation = x.Allocation,
                HoursPerDay = x.HoursPerDay
            })
            .ToList();
        _repository.SaveSprintMembers(sprint.Id, members);
        return GetSprintCapacity(sprintId, user);
    }

    /// <summary>
    /// After the delete, the following GetSprintCapacity call finds no snapshot. If the sprint has
    /// already started, it freezes a new one at once from the current rules.
    /// </summary>
    public ProjectSprintCapacity ResetSnapshot(long sprintId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        ProjectSprint sprint = GetSprint(sprintId, user, AccessType.Write).Sprint;
        _repository.DeleteSnapshot(sprint.Id);
        return GetSprintCapacity(sprintId, user);
    }

    /// <summary>
    /// A sprint with DeleteUserId set counts as not found, with code 51001. Read rights are checked
    /// on the sprint's project; for any other access type, that type is also checked on the root.
    /// </summary>
    private (ProjectSprint Sprint, Project Project, Project Root) GetSprint(long sprintId, User user, AccessType accessType)
    {
        ProjectSprint sprint = _sprintRepository.GetById(sprintId);
        if (sprint == null || sprint.DeleteUserId.HasValue)
            throw new ApiException(ApiStatusCode.NotFound, 51001, $"Sprint {sprintId} not found");
        Project project = _projectAccessRightService.CheckRights(user, sprint.ProjectId, AccessType.Read);
        Project root = GetRoot(project, user);
        if (accessType != AccessType.Read)
            _projectAccessRightService.CheckRights(user, root.Id, accessType);
        return (sprint, project, root);
    }

    /// <summary>
    /// A project is its own root when RootProjectId is missing, non-positive or equal to its own
    /// id. If HasRights yields null for the root, a stub is built with the root id and the child's
    /// customer and owner, so root-keyed settings still resolve.
    /// </summary>
    private Project GetRoot(Project project, User user)
    {
        long? rootId = project.RootProjectId;
        if (!rootId.HasValue || rootId.Value <= 0 || rootId.Value == project.Id)
            return project;
        Project root = _projectAccessRightService.HasRights(user, rootId.Value, AccessType.Read);
        return root ?? new Project { Id = rootId.Value, CustomerId = project.CustomerId, OwnerId = project.OwnerId };
    }

    /// <summary>
    /// Any ApiException from the rights check is treated as no write right, so a read such as
    /// GetSettings does not fail just because of this flag.
    /// </summary>
    private bool CanEdit(Project root, User user)
    {
        try
        {
            return _projectAccessRightService.HasRights(user, root.Id, AccessType.Write) != null;
        }
        catch (ApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Participants are the owner plus each PrincipalId holding an access right on the project.
    /// Non-positive ids are skipped, and a null result from the repository counts as no rights.
    /// </summary>
    private HashSet<long> GetParticipants(Project project)
    {
        var result = new HashSet<long>();
        if (project.OwnerId > 0)
            result.Add(project.OwnerId);
        foreach (var right in _userAccessRightsRepository.Get(EntityTypes.Project, project.Id) ?? Enumerable.Empty<UserAccessRight>())
        {
            if (right.PrincipalId > 0)
                result.Add(right.PrincipalId);
        }

        return result;
    }

    /// <summary>
    /// A null list and null entries are skipped. The name is trimmed and keyed by
    /// NormalizePosition, and a null key is rejected. Later rules with the same key overwrite
    /// earlier ones, so the last one wins.
    /// </summary>
    private static List<ProjectCapacityPositionRuleEntity> NormalizePositionRules(long projectId, ICollection<ProjectCapacityPositionRule> rules)
    {
        var result = new Dictionary<string, ProjectCapacityPositionRuleEntity>();
        foreach (var rule in rules ?? new List<ProjectCapacityPositionRule>())
        {
            if (rule == null) continue;
            string name = rule.PositionName?.Trim();
            string key = ProjectCapacityCalculator.NormalizePosition(name);
            if (key == null) throw BadRequest("Position name is required");
            // The length limit applies to the trimmed name, not to the raw input.
            if (name.Length > MaxPositionLength) throw BadRequest("Position name is too long");
            ValidateAllocation(rule.Allocation);
            result[key] = new ProjectCapacityPositionRuleEntity
            {
                ProjectId = projectId,
                PositionKey = key,
                PositionName = name,
                IsIncluded = rule.IsIncluded,
                Allocation = rule.Allocation
            };
        }
        if (result.Count > MaxPositionRules) throw BadRequest("Too many position rules");
        return result.Values.ToList();
    }

    /// <summary>
    /// An entry is validated first, so a bad id or value throws even when the entry carries no
    /// settings. An entry with all three optional fields null removes any earlier entry for that
    /// user; otherwise the last entry per user wins. Example: entries [{UserId 5, Allocation 50},
    /// {UserId 5}] leave nothing for user 5.
    /// </summary>
    private static List<ProjectCapacityMemberEntity> NormalizeMemberRules(long projectId, ICollection<ProjectCapacityMemberRule> rules)
    {
        var result = new Dictionary<long, ProjectCapacityMemberEntity>();
        foreach (var rule in rules ?? new List<ProjectCapacityMemberRule>())
        {
            if (rule == null) continue;
            if (rule.UserId <= 0) throw BadRequest("UserId is required");
            if (rule.Allocation.HasValue) ValidateAllocation(rule.Allocation.Value);
            if (rule.HoursPerDay.HasValue) ValidateHours(rule.HoursPerDay.Value);
            if (!rule.IsIncluded.HasValue && !rule.Allocation.HasValue && !rule.HoursPerDay.HasValue)
            {
                result.Remove(rule.UserId);
                continue;
            }
            result[rule.UserId] = new ProjectCapacityMemberEntity
            {
                ProjectId = projectId,
                UserId = rule.UserId,
                IsIncluded = rule.IsIncluded,
                Allocation = rule.Allocation,
                HoursPerDay = rule.HoursPerDay
            };
        }
        if (result.Count > MaxMemberRules) throw BadRequest("Too many member rules");
        return result.Values.ToList();
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 is rejected and 100 is accepted.
    /// </summary>
    private static void ValidateAllocation(int allocation)
    {
        if (allocation < 1 || allocation > 100)
            throw BadRequest("Allocation must be in 1..100");
    }

    /// <summary>
    /// The bounds 0.5 and 24 are inclusive and compared as decimals.
    /// </summary>
    private static void ValidateHours(decimal hours)
    {
        if (hours < 0.5m || hours > 24m)
            throw BadRequest("HoursPerDay must be in 0.5..24");
    }

    /// <summary>
    /// Every validation failure in this class uses code 51027; only the message tells them apart.
    /// </summary>
    private static ApiException BadRequest(string message) =>
        new ApiException(ApiStatusCode.BadRequest, 51027, message);
}
