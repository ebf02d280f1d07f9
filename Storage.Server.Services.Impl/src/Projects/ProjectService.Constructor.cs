/*
 * Holds the dependencies shared by the other parts of ProjectService: repositories, services, a
 * message bus and a logger, all received through the constructor and kept in readonly fields. It
 * also holds a per-instance cache of tasks moved to another project. The constructor only stores
 * what it is given and checks nothing, so a null dependency shows up only when a method uses it.
 * Because the class is partial, every field here is visible to the other parts, and adding a
 * dependency means a field, a constructor parameter and its assignment.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.CustomViews;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Reads;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.McpAudit;
using Storage.Server.Services.Projects;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// The dependencies that the other pieces of ProjectService use.
/// </summary>
public sealed partial class ProjectService
{
    /// <summary>
    /// These repositories cover projects and their parts: tasks, activities, attributes, sprints,
    /// attachments, task-label links, labels and flexible-table links.
    /// </summary>
    private readonly IProjectRepository _projectRepository;
    private readonly IProjectTaskRepository _projectTaskRepository;
    private readonly IProjectTaskActivityRepository _projectTaskActivityRepository;
    private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
    private readonly IProjectSprintRepository _projectSprintRepository;
    private readonly IProjectAttachmentRepository _projectAttachmentRepository;
    private readonly IProjectTaskLabelLinkRepository _projectTaskLabelLinkRepository;
    private readonly IProjectLabelRepository _projectLabelRepository;
    private readonly IProjectFlexibleTableLinkRepository _projectFlexibleTableLinkRepository;
    private readonly IFlexibleTableRepository _flexibleTableRepository;
    private readonly ICustomViewRepository _customViewRepository;
    private readonly IUserReadRepository _userReadRepository;
    private readonly ITaskRepository _taskRepository;
    /// <summary>
    /// These services handle project access checks, caching, settings and export, while the general
    /// access-rights, file and document services follow below.
    /// </summary>
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IProjectCacheService _projectCacheService;
    private readonly IProjectSettingsService _projectSettingsService;
    private readonly IProjectExportService _projectExportService;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IFileService _fileService;
    private readonly IDocumentService _documentService;
    private readonly IMcpAuditService _mcpAuditService;
    private readonly IUserFavoritesCleanupHelper _userFavoritesCleanupHelper;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger<ProjectService> _logger;

    /// <summary>
    /// Tasks moved to another project, under their old key, so a link with the old key still
    /// finds the task for a while.
    /// </summary>
    private readonly Cache<string, ProjectTask> _projectTaskCache = new(600);

    /// <summary>
    /// Every argument is stored unchecked in its matching field. The task cache is the only state
    /// created here, and it belongs to this instance, so a moved task is remembered only by the
    /// instance that cached it.
    /// </summary>
    public ProjectService(IProjectRepository projectRepository,
        IProjectTaskRepository projectTaskRepository,
        IProjectTaskActivityRepository projectTaskActivityRepository,
        IProjectTaskAttributeRepository projectTaskAttributeRepository,
        IProjectSprintRepository projectSprintRepository,
        IProjectAttachmentRepository projectAttachmentRepository,
        IProjectTaskLabelLinkRepository projectTaskLabelLinkRepository,
        IProjectLabelRepository projectLabelRepository,
        IProjectFlexibleTableLinkRepository projectFlexibleTableLinkRepository,
        IFlexibleTableRepository flexibleTableRepository,
        ICustomViewRepository customViewRepository,
        IUserReadRepository userReadRepository,
        ITaskRepository taskRepository,
        IProjectAccessRightService projectAccessRightService,
        IProjectCacheService projectCacheService,
        IProjectSettingsService projectSettingsService,
        IProjectExportService projectExportService,
        IAccessRightsService accessRightsService,
        IFileService fileService,
        IDocumentService documentService,
        IMcpAuditService mcpAuditService,
        IUserFavoritesCleanupHelper userFavoritesCleanupHelper,
        ISingleRmqBus singleRmqBus,
        ILogger<ProjectService> logger)
    {
        _projectRepository = projectRepository;
        _projectTaskRepository = projectTaskRepository;
        _projectTaskActivityRepository = projectTaskActivityRepository;
        _projectTaskAttributeRepository = projectTaskAttributeRepository;
        _projectSprintRepository = projectSprintRepository;
        _projectAttachmentRepository = projectAttachmentRepository;
        _projectTaskLabelLinkRepository = projectTaskLabelLinkRepository;
        _projectLabelRepository = projectLabelRepository;
        _projectFlexibleTableLinkRepository = projectFlexibleTableLinkRepository;
        _flexibleTableRepository = flexibleTableRepository;
        _customViewRepository = customViewRepository;
        _userReadRepository = userReadRepository;
        _taskRepository = taskRepository;
        _projectAccessRightService = projectAccessRightService;
        _projectCacheService = projectCacheService;
        _projectSettingsService = projectSettingsService;
        _projectExportService = projectExportService;
        _accessRightsService = accessRightsService;
        _fileService = fileService;
        _documentService = documentService;
        _mcpAuditService = mcpAuditService;
        _userFavoritesCleanupHelper = userFavoritesCleanupHelper;
        _singleRmqBus = singleRmqBus;
        // The logger is typed ILogger<ProjectService>, so its log category is the class name.
        _logger = logger;
    }
}
