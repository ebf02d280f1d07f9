/*
 * Builds the storage host's shared service graph by adding Autofac registrations to a
 * ContainerBuilder before the container is built. InstallServicesCommon is the public entry point:
 * it registers the clock, then calls the private helpers in a fixed sequence, and RegisterService
 * in turn pulls in the caches, the chat group and the mail-server integrations. Every registration
 * written directly here is SingleInstance, so each implementation is created once, on its first
 * resolve, and shared by all consumers for the life of the container. The EsiaType argument picks
 * the class that serves IAuth20Service, and two option objects are read from IConfiguration when
 * they are first resolved.
 */
using Autofac;
using Bsa.Msa.Autofac;
using DevGroup.CardDav;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Service.Registry.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Common;
using Storage.Server.Common.Balancers;
using Storage.Server.Services;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Services.Chats;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using Storage.Server.Contracts.FileStorages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Services;
using Storage.Server.Contracts.V2;
using Storage.Server.Contracts.V2.Auth;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Common;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Federation;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Files;
using Storage.Server.Services.FilePreview;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Groups;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.AccessRights;
using Storage.Server.Services.Impl.ApiEmailServer;
using Storage.Server.Services.Impl.Auth;
using Storage.Server.Services.Impl.Auth.Etd;
using Storage.Server.Services.Impl.Categories;
using Storage.Server.Services.Impl.Chats;
using Storage.Server.Services.Impl.Common;
using Storage.Server.Services.Impl.Confirms;
using Storage.Server.Services.Impl.Contacts;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.CustomView;
using Storage.Server.Services.Impl.Dlp;
using Storage.Server.Services.Impl.Documents;
using Storage.Server.Services.Impl.EnititiesEventsSubscription;
using Storage.Server.Services.Impl.Encryption;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.ExportUsers;
using Storage.Server.Services.Impl.Federation;
using Storage.Server.Services.Impl.FileGroups;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Impl.Files;
using Storage.Server.Services.Impl.FlexibleTables;
using Storage.Server.Services.Impl.GenericView;
using Storage.Server.Services.Impl.Groups;
using Storage.Server.Services.Impl.LDap;
using Storage.Server.Services.Impl.Locks;
using Storage.Server.Services.Impl.Managers;
using Storage.Server.Services.Impl.McpAudit;
using Storage.Server.Services.Impl.MenuTails;
using Storage.Server.Services.Impl.Messages;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Impl.PermissionRoles;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Impl.Rabbits;
using Storage.Server.Services.Impl.RecognitionDocument;
using Storage.Server.Services.Impl.Searcher.Entities;
using Storage.Server.Services.Impl.ProhibitingPolicies;
using Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;
using Storage.Server.Services.Impl.Settings;
using Storage.Server.Services.Impl.UserAccessExcludes;
using Storage.Server.Services.Impl.UserActions;
using Storage.Server.Services.Impl.UserFavorites;
using Storage.Server.Services.Impl.UserHiddenEntities;
using Storage.Server.Services.Impl.UserQuotas;
using Storage.Server.Services.Impl.Users;
using Storage.Server.Services.Impl.Web;
using Storage.Server.Services.LDap;
using Storage.Server.Services.Locks;
using Storage.Server.Services.MenuTails;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.McpAudit;
using Storage.Server.Processing.Services.TasksExport.Helpers.Impl;
using Storage.Server.Services.Projects;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;
using Storage.Server.Processing.Services.Files;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.RecognitionDocument.Entities;
using Storage.Server.Services.UserAccessExcludes;
using Storage.Server.Services.UserFavorites.Helpers;
using Storage.Server.Services.UserFavorites.Services;
using Storage.Server.Services.UserHiddenEntities;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using IAuthTokenService = Storage.Server.Contracts.Services.IAuthTokenService;
using IUserService = Storage.Server.Services.Users.IUserService;
using UserService = Storage.Server.Services.Impl.Users.UserService;
using CalendarListVisibilityService = Storage.Server.Services.Impl.Events.CalendarListVisibilityService;
using CalendarService = Storage.Server.Services.Impl.Events.CalendarService;
using CalDavMapperService = Storage.Server.Services.Impl.Events.CalDavMapperService;
using DavCalendarService = Storage.Server.Services.Impl.Events.DavCalendarService;
using TelegramNotificationService = Storage.Server.Services.Impl.Notifications.TelegramNotificationService;

namespace Storage.HostBase;

/// <summary> Контейнер для регистрации зависимостей </summary>
public static class CommonContainerInstaller
{
    /// <summary> Контейнер для регистрации зависимостей </summary>
    public static void InstallServicesCommon(this ContainerBuilder builder, EsiaType esiaType)
    {
        // Registration order does not set construction order here, because Autofac matches
        // constructor dependencies only at resolve time; a service may depend on anything
        // registered in any helper below. Order matters only when two registrations expose the
        // same service, and then the later one becomes the default. SystemClock gives consumers of
        // ISystemClock the current UTC time through one stateless shared instance.
        builder.RegisterType<SystemClock>().As<ISystemClock>().SingleInstance();
        InstallRabbit(builder);
        // Repositories come from RepositoryLoad. Nothing is built until a consumer is resolved
        // after Build, so services registered below may take these repositories as constructor
        // parameters.
        RepositoryLoad.RegisterRepository(builder);
        // esiaType is passed through only to choose the IAuth20Service implementation; every other
        // registration inside RegisterService is the same for all values of it.
        RegisterService(builder, esiaType);
        ImportUsersService(builder);
        InstallAdmin(builder); // Администрирование
        LDapService(builder);
        InstallOAuth20(builder);
        InstallProhibitingPolicy(builder);
    }

    /// <summary>
    /// Регистрация OAuth 2.0 authorization‑server компонент.
    /// </summary>
    private static void InstallOAuth20(this ContainerBuilder builder)
    {
        // OAuth20ServerService is exposed only as its own concrete type, so consumers must name
        // the class itself as a dependency; asking for an interface it implements does not resolve
        // to this registration.
        builder.RegisterType<Storage.Server.Services.Impl.Auth.OAuth20ServerService>()
            .As<Storage.Server.Services.Impl.Auth.OAuth20ServerService>().SingleInstance();

        // The settings are reachable only through IOAuth20ServerSettings, not as the concrete
        // class. Because of SingleInstance, whatever this object captures when it is constructed
        // stays fixed for the container's life.
        builder.RegisterType<Storage.Server.Services.Impl.Auth.OAuth20ServerSettings>()
            .As<Storage.Server.Services.Impl.Auth.IOAuth20ServerSettings>().SingleInstance();
    }

    /// <summary> Очередь </summary>
    private static void InstallRabbit(ContainerBuilder builder)
    {
        // One RabbitMqService is shared by every consumer of IRabbitMqService, so any connection
        // or channel state it keeps is shared by them too.
        builder.RegisterType<RabbitMqService>().As<IRabbitMqService>().SingleInstance();

        // Install BSA RabbitMqHandler services
        AutofacContainerInstaller.InstallServices(builder);
        // The bus and the publish-queue service are added after the handler services from
        // AutofacContainerInstaller. If that installer also registered either of these interfaces,
        // these later lines would become the default, because the last registration for a service
        // wins in Autofac.
        builder.RegisterType<ResilientSingleRmqBus>().As<IResilientSingleRmqBus>().SingleInstance();

        builder.RegisterType<RabbitMqPublishQueueService>().As<IRabbitMqPublishQueueService>().SingleInstance();
    }

    /// <summary> Кеширование </summary>
    private static void InstallCache(ContainerBuilder builder)
    {
        // Each closed generic Cache<TKey, TValue> is a separate service with its own single
        // instance. Every consumer of ICache<string, GetEmailMessageResponse> shares one store,
        // while ICache<string, string> further down is an unrelated store. A consumer asking for a
        // key and value pair not listed in this method is not served by any registration here.
        builder.RegisterType<Cache<string, GetEmailMessageResponse>>()
            .As<ICache<string, GetEmailMessageResponse>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, List<Counters>>>()
            .As<ICache<string, List<Counters>>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, List<DocumentDirectory>>>()
            .As<ICache<string, List<DocumentDirectory>>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, DocumentDirectoryDataModel>>()
            .As<ICache<string, DocumentDirectoryDataModel>>()
            .SingleInstance();

        // The key is long rather than string, so ICache<long, User> and an ICache<string, User>
        // would be different services; only the long-keyed one is registered in this file.
        builder.RegisterType<Cache<long, User>>()
            .As<ICache<long, User>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, MethodCallIteration>>()
            .As<ICache<string, MethodCallIteration>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, byte[]>>()
            .As<ICache<string, byte[]>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, List<DocumentDirectoryDataModel>>>()
            .As<ICache<string, List<DocumentDirectoryDataModel>>>()
            .SingleInstance();

        // One instance is handed to every consumer of ICache<string, string>, so two consumers
        // that use the same key string work on the same entry.
        builder.RegisterType<Cache<string, string>>()
            .As<ICache<string, string>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, UserAccessRight>>()
            .As<ICache<string, UserAccessRight>>()
            .SingleInstance();

        builder.RegisterType<Cache<long, UserMetrics>>()
            .As<ICache<long, UserMetrics>>()
            .SingleInstance();

        // CounterContainer<Customer> and the non-generic CounterContainer on the next registration
        // are different value types. The two caches are therefore distinct services with separate
        // instances, even though both use string keys.
        builder.RegisterType<Cache<string, CounterContainer<Customer>>>()
            .As<ICache<string, CounterContainer<Customer>>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, CounterContainer>>()
            .As<ICache<string, CounterContainer>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, UserActivity>>()
            .As<ICache<string, UserActivity>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, CustomerSettingDataModel>>()
            .As<ICache<string, CustomerSettingDataModel>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, AdminAddRoleToUser>>()
            .As<ICache<string, AdminAddRoleToUser>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, UserManagerContainer>>()
            .As<ICache<string, UserManagerContainer>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, EventNotification>>()
            .As<ICache<string, EventNotification>>()
            .SingleInstance();

        builder.RegisterType<Cache<string, List<Role>>>()
            .As<ICache<string, List<Role>>>()
            .SingleInstance();
    }

    /// <summary> Зарегистрировать сервисы </summary>
    private static void RegisterService(ContainerBuilder builder, EsiaType esiaType)
    {
        // Federation and email outbox services start the service block. FederationAvatarService on
        // the line after next is registered AsSelf, so it is injected by its concrete class only.
        builder.RegisterType<EmailMessageOutboxService>().As<IEmailMessageOutboxService>().SingleInstance();
        builder.RegisterType<FederationOutbox>().As<IFederationOutbox>().SingleInstance();
        builder.RegisterType<FederationChangeNotifier>().As<IFederationChangeNotifier>().SingleInstance();
        builder.RegisterType<FederationAvatarService>().AsSelf().SingleInstance();
        // Fully qualified names pin the implementation to Impl.AccessPolicies and the interface to
        // the Dal namespace; a consumer must depend on exactly
        // Storage.Server.Dal.AccessPolicies.Services.IAccessPoliciesService to receive this
        // instance.
        builder.RegisterType<Storage.Server.Services.Impl.AccessPolicies.AccessPoliciesService>()
            .As<Storage.Server.Dal.AccessPolicies.Services.IAccessPoliciesService>().SingleInstance();
        builder.RegisterType<PermissionRoleService>().As<IPermissionRoleService>().SingleInstance();
        builder.RegisterType<RoleService>().As<IRoleService>().SingleInstance();
        builder.RegisterType<UserDataMigrationTaskCacheService>().As<IUserDataMigrationTaskCacheService>().SingleInstance();

        // Exactly one IAuth20Service registration is made per call. Worked cases:
        // EsiaType.keycloak registers KeyCloakAuthService; EsiaType.saml2 and EsiaType.kerberos
        // both register Saml2Service; any value without its own case, including a number cast to
        // EsiaType that names no member, falls to the default branch and registers EtdAuthService.
        switch (esiaType)
        {
            case EsiaType.gasu:
                builder.RegisterType<GasuAuthService>().As<IAuth20Service>().SingleInstance();
                break;
            case EsiaType.gos:
                builder.RegisterType<GosAuthService>().As<IAuth20Service>().SingleInstance();
                break;
            case EsiaType.saml2:
                builder.RegisterType<Saml2Service>().As<IAuth20Service>().SingleInstance();
                break;
            case EsiaType.kerberos:
                builder.RegisterType<Saml2Service>().As<IAuth20Service>().SingleInstance();
                break;
            case EsiaType.keycloak:
                builder.RegisterType<KeyCloakAuthService>().As<IAuth20Service>().SingleInstance();
                break;
            default:
                builder.RegisterType<EtdAuthService>().As<IAuth20Service>().SingleInstance();
                break;
        }

        builder.RegisterType<ExchangeCalendarSyncService>()
            .As<IExchangeCalendarSyncService>()
            .SingleInstance();

        builder.RegisterType<LicenseService>().As<ILicenseService>().SingleInstance();

        // InstallServicesCommon reaches InstallCache only through this line, so without it none of
        // the ICache services would be registered.
        InstallCache(builder);
        builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();
        builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();
        builder.RegisterType<CsCryptoStorageService>().As<ICsCryptoStorageService>().SingleInstance();
        builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();
        builder.RegisterType<ServiceRegistryFactory>().As<IServiceRegistryFactory>().SingleInstance();
        builder.RegisterType<S3Settings>().As<IS3Settings>().SingleInstance();
        // The key provider, the stream encryption service and the encryption policy each get one
        // shared instance; a service that takes several of them receives the same objects every
        // other consumer receives.
        builder.RegisterType<ConfigKeyProvider>().As<IKeyProvider>().SingleInstance();
        builder.RegisterType<AesGcmStreamEncryptionService>().As<IStreamEncryptionService>().SingleInstance();
        builder.RegisterType<DefaultStorageEncryptionPolicy>().As<IStorageEncryptionPolicy>().SingleInstance();
        builder.RegisterType<MachineKeyService>().As<IMachineKeyService>().SingleInstance();
        builder.RegisterType<StorageSyncService>().As<IStorageSyncService>().SingleInstance();
        builder.RegisterType<ExternalStorageFactory>().As<IExternalStorageFactory>().SingleInstance();
        // The storage of this server itself, for callers that take one storage rather than the factory.
        builder.RegisterType<PersistFileStorageService>().As<IPersistFileStorageService>().SingleInstance();
        builder.RegisterType<PersistFolderStorageService>().As<IPersistFolderStorageService>().SingleInstance();
        builder.RegisterType<FolderLocalStorageFactory>().As<IFolderLocalStorageFactory>().SingleInstance();
        builder.RegisterType<FileLocalStorageFactory>().As<IFileLocalStorageFactory>().SingleInstance();
        builder.RegisterType<UserActionService>().As<IUserActionService>().SingleInstance();
        builder.RegisterType<UserAdminAuditService>().As<IUserAdminAuditService>().SingleInstance();
        builder.RegisterType<AccessRightsService>().As<IAccessRightsService>().SingleInstance();
        builder.RegisterType<EmailAccessRightsService>().As<IEmailAccessRightsService>().SingleInstance();
        builder.RegisterType<DocumentSessionService>().As<IDocumentSessionService>().SingleInstance();
        builder.RegisterType<DocumentMonitoringService>().As<IDocumentMonitoringService>().SingleInstance();
        builder.RegisterType<DocumentVersionService>().As<IDocumentVersionService>().SingleInstance();
        builder.RegisterType<DocumentVersionRotationService>().As<IDocumentVersionRotationService>().SingleInstance();
        builder.RegisterType<FileService>().As<IFileService>().SingleInstance();
        builder.RegisterType<StorageConfigurationService>().As<IStorageConfigurationService>().SingleInstance();
        // JwtDocumentServerManager is the only IJwtManager registered in this file, so every
        // consumer of IJwtManager built from these registrations receives this class.
        builder.RegisterType<JwtDocumentServerManager>().As<IJwtManager>().SingleInstance();
        builder.RegisterType<LinkService>().As<ILinkService>().SingleInstance();
        builder.RegisterType<SharedLinkAccessService>().As<ISharedLinkAccessService>().SingleInstance();
        builder.RegisterType<DocumentService>().As<IDocumentService>().SingleInstance();
        builder.RegisterType<ExternalLinkStatisticsService>().As<IExternalLinkStatisticsService>().SingleInstance();
        builder.RegisterType<DocumentOrchestrationService>().As<IDocumentOrchestrationService>().SingleInstance();
        builder.RegisterType<FileDownloadOrchestrationService>().As<IFileDownloadOrchestrationService>().SingleInstance();
        builder.RegisterType<EventService>().As<IEventService>().SingleInstance();
        builder.RegisterType<FlexibleTableService>().As<IFlexibleTableService>().SingleInstance();
        builder.RegisterType<GroupService>().As<IGroupService>().SingleInstance();
        // The fully qualified name fixes which FileGroupsService class is registered, independent
        // of the many namespaces imported at the top of the file.
        builder.RegisterType<Storage.Server.Services.Impl.FileGroups.FileGroupsService>().As<IFileGroupsService>().SingleInstance();
        builder.RegisterType<FileUploadPolicyService>().As<IFileUploadPolicyService>().SingleInstance();
        builder.RegisterType<FileTypeDetector>().As<IFileTypeDetector>().SingleInstance();
        builder.RegisterType<FileGroupValidationService>().As<IFileGroupValidationService>().SingleInstance();
        builder.RegisterType<ProfileService>()
            .As<IProfileService>()
            .SingleInstance();
        // CalDavMapperService, like DavCalendarService, CalendarService and
        // CalendarListVisibilityService below, resolves through the using aliases at the top of
        // the file to the classes in Storage.Server.Services.Impl.Events. Changing those aliases
        // changes which class is registered here.
        builder.RegisterType<CalDavMapperService>()
            .As<ICalDavMapperService>()
            .SingleInstance();

        // One DavCalendarService instance serves both IDavCalendarService and the CalDav server's
        // ICalDavRepository, so state it keeps is seen through either interface. Registering the
        // two interfaces separately would create two instances.
        builder.RegisterType<DavCalendarService>()
            .As<IDavCalendarService>()
            .As<DevGroup.iCalendar.CalDav.Server.Interfaces.ICalDavRepository>()
            .SingleInstance();

        builder.RegisterType<ShortLinkService>().As<IShortLinkService>().SingleInstance();
        builder.RegisterType<SharedService>().As<ISharedService>().SingleInstance();
        builder.RegisterType<CalendarService>()
            .As<ICalendarService>()
            .SingleInstance();
        builder.RegisterType<CalendarListVisibilityService>()
            .As<ICalendarListVisibilityService>()
            .SingleInstance();
        builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();
        builder.RegisterType<DirectoryService>().As<IDirectoryService>().SingleInstance();
        builder.RegisterType<DirectoryAccessRightService>().As<IDirectoryAccessRightService>().SingleInstance();
        builder.RegisterType<DocumentAccessRightService>().As<IDocumentAccessRightService>().SingleInstance();
        // DocumentSearchServiceSettings supplies the search library's ISearchServiceSettings; any
        // component that asks this container for that interface gets this one instance.
        builder.RegisterType<DocumentSearchServiceSettings>().As<Bsa.Search.Core.Rest.ISearchServiceSettings>().SingleInstance();
        // The interface is fully qualified to the Impl.Contacts namespace. A same-named interface
        // from another namespace is a different service in Autofac and is not satisfied by this
        // registration.
        builder.RegisterType<ContactService>().As<Storage.Server.Services.Impl.Contacts.IContactService>().SingleInstance();
        builder.RegisterType<CustomersService>().As<ICustomersService>().SingleInstance();
        builder.RegisterType<CustomerTreeService>().As<ICustomerTreeService>().SingleInstance();
        builder.RegisterType<AdminService>().As<IAdminService>().SingleInstance();
        builder.RegisterType<CustomerScopeAccessService>().As<ICustomerScopeAccessService>().SingleInstance();
        builder.RegisterType<UserPositionsService>().As<IUserPositionsService>().SingleInstance();
        builder.RegisterType<CustomerSettingsService>().As<ICustomerSettingsService>().SingleInstance();
        builder.RegisterType<DlpSettingsService>().As<IDlpSettingsService>().SingleInstance();
        builder.RegisterType<EnititiesEventsSubscriptionService>().As<IEnititiesEventsSubscriptionService>().SingleInstance();
        builder.RegisterType<SubscribedEntitiesInfoService>().As<ISubscribedEntitiesInfoService>().SingleInstance();
        builder.RegisterType<EntityEventsFixationService>().As<IEntityEventsFixationService>().SingleInstance();
        builder.RegisterType<EntityVisibilityLossDetector>().As<IEntityVisibilityLossDetector>().SingleInstance();
        builder.RegisterType<EntityEventsReportService>().As<IEntityEventsReportService>().SingleInstance();
        builder.RegisterType<SubscriptionScheduleCache>().As<ISubscriptionScheduleCache>().SingleInstance();
        builder.RegisterType<SubscriptionNotificationSender>().As<ISubscriptionNotificationSender>().SingleInstance();
        builder.RegisterType<EntityEventsNotificationDispatcher>().As<IEntityEventsNotificationDispatcher>().SingleInstance();
        builder.RegisterType<SubscriptionEndedNotificationDispatcher>().As<ISubscriptionEndedNotificationDispatcher>().SingleInstance();
        builder.RegisterType<FileDlpProcessingService>().As<IFileDlpProcessingService>().SingleInstance();
        builder.RegisterType<FileDlpProcessingExecutor>().As<IFileDlpProcessingExecutor>().SingleInstance();
        builder.RegisterType<EventInvitationService>().As<IEventInvitationService>().SingleInstance();
        builder.RegisterType<EventCounterProposalService>().As<IEventCounterProposalService>().SingleInstance();
        // Fully qualified names here and on the following lines pin both class and interface to
        // specific namespaces; a consumer must depend on exactly
        // Storage.Server.Services.Notifications.IUserEventNotificationsService to receive this
        // instance.
        builder.RegisterType<Storage.Server.Services.Impl.Notifications.UserEventNotificationsService>().As<Storage.Server.Services.Notifications.IUserEventNotificationsService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Projects.ProjectSettingsService>().As<Storage.Server.Services.Projects.IProjectSettingsService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Projects.ProjectGitLabIntegrationService>().As<Storage.Server.Services.Projects.IProjectGitLabIntegrationService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailFetchService>().As<Storage.Server.Services.Emails.IEmailFetchService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailMessageService>().As<Storage.Server.Services.Emails.IEmailMessageService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailMessageSnoozeService>().As<Storage.Server.Services.Emails.IEmailMessageSnoozeService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailMessageRevokeService>().As<Storage.Server.Services.Emails.IEmailMessageRevokeService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailReadReceiptService>().As<Storage.Server.Services.Emails.IEmailReadReceiptService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailFolderAclService>().As<Storage.Server.Services.Emails.IEmailFolderAclService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.SmtpConnectionProvider>().As<ISmtpConnectionProvider>()
            .SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.ImapConnectionProvider>().As<IImapConnectionProvider>()
            .SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.SaslMechanismProvider>().As<ISaslMechanismProvider>()
            .SingleInstance();
        // EmailSessionPool is exposed only as its concrete class, so the single pool is shared by
        // every consumer that names the class directly; no interface resolves to it.
        builder.RegisterType<Storage.Server.Services.Impl.Emails.EmailSessionPool>().AsSelf()
            .SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.CreatePathService>()
            .As<ICreatePathService>()
            .SingleInstance();
        builder.RegisterType<SiemExportService>().As<ISiemExportService>().SingleInstance();
        // One FilePreviewService instance is registered under two interfaces that share a name but
        // come from the Files and FilePreview namespaces. Consumers of either get the same object
        // and the same internal state.
        builder.RegisterType<FilePreviewService>().As<Storage.Server.Services.Files.IFilePreviewService>()
            .As<Storage.Server.Services.FilePreview.IFilePreviewService>().SingleInstance();
        builder.RegisterType<ExpirableEntityService>().As<IExpirableEntityService>().SingleInstance();
        builder.RegisterType<BellNotificationsService>().As<IBellNotificationsService>().SingleInstance();
        builder.RegisterType<TelegramNotificationService>().As<ITelegramNotificationService>().SingleInstance();
        builder.RegisterType<XssProtectionService>().As<IXssProtectionService>().SingleInstance();

        builder.RegisterType<MimeMessageBuilder>().As<IMimeMessageBuilder>().SingleInstance();
        builder.RegisterType<UserEmailService>().As<IUserEmailService>().SingleInstance();
        // The delegate runs once, on first resolve, because of SingleInstance. Worked case: with
        // no EmailFolderDelete section, Get returns null and the ?? operator yields a new
        // EmailFolderDeleteOptions with its default values; with the section present, its values
        // are bound into the object. Later configuration changes do not reach the instance already
        // built. IConfiguration must be resolvable from this container, or the delegate throws
        // when the options are first requested.
        builder
            .Register(c => c.Resolve<IConfiguration>().GetSection("EmailFolderDelete").Get<EmailFolderDeleteOptions>()
                           ?? new EmailFolderDeleteOptions())
            .AsSelf()
            .SingleInstance();

        // EmailFolderDeleteScheduler is available only as its concrete type. If its constructor
        // takes EmailFolderDeleteOptions, it receives the single instance built by the delegate
        // above.
        builder.RegisterType<EmailFolderDeleteScheduler>().AsSelf()
             .SingleInstance();

        builder.RegisterType<EmailFolderService>().As<IEmailFolderService>().SingleInstance();
        builder.RegisterType<PstArchiveService>().As<IPstArchiveService>().SingleInstance();
        builder.RegisterType<EmailService>().As<IEmailService>().SingleInstance();
        builder.RegisterType<EmailJunkFilterService>().As<IEmailJunkFilterService>().SingleInstance();
        builder.RegisterType<EmailMessageAttachmentsService>().As<IEmailMessageAttachmentsService>().SingleInstance();
        builder.RegisterType<CalendarEventNotificationDispatcher>().As<ICalendarEventNotificationDispatcher>().SingleInstance();
        // ProcessRegistryService is registered both AsSelf and as IProcessRegistryService in one
        // registration, so asking for the class or for the interface returns the same single
        // instance.
        builder.RegisterType<ProcessRegistryService>().AsSelf().As<Storage.Server.Services.Locks.IProcessRegistryService>().SingleInstance();
        builder.RegisterType<EmailTasksRegistrationService>().As<IEmailTasksRegistrationService>().SingleInstance();
        // Mail background tasks (sending, folder sync, folder delete and cleanup) of the 009 e-mail handlers:
        // options from the "EmailTasks" section (defaults when it is missing), the task service and its parts.
        builder
            .Register(c => c.Resolve<IConfiguration>().GetSection("EmailTasks").Get<EmailTasksOptions>()
                           ?? new EmailTasksOptions())
            .AsSelf()
            .SingleInstance();
        // These task parts are registered AsSelf and are injected by concrete class. Only
        // EmailTasksService, at the end of the group, is also reachable through an interface,
        // IEmailTasksService. Any of them that takes EmailTasksOptions gets the single instance
        // bound from the EmailTasks section just above.
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailFolderDeleteRecovery>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailTasksCoordinator>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.SmtpServerStatusCache>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailSendItemsLoader>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailSendingVisitor>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailSendResultWriter>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailSendingDependencies>().AsSelf().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Emails.Tasks.EmailTasksService>().As<IEmailTasksService>().SingleInstance();
        // The interface is qualified to the Locks namespace, so only consumers of
        // Storage.Server.Services.Locks.ILockService receive LockService.
        builder.RegisterType<LockService>().As<Storage.Server.Services.Locks.ILockService>().SingleInstance();
        // Chat, mail-provider, project, search and network registrations continue in ChatService,
        // which itself calls EmailServerIntegrations. They run after the caches and the
        // IAuth20Service choice; that order matters only if one of them registers the same service
        // again.
        ChatService(builder);
    }

    /// <summary> Сервисы связанные с чатом </summary>
    private static void ChatService(ContainerBuilder builder)
    {
        // Mail helpers are registered first, then the address book, then EmailServerIntegrations,
        // then the chat managers, users, projects, search and network services. Because Autofac
        // resolves lazily, moving a line within this list changes nothing unless two lines expose
        // the same service.
        builder.RegisterType<AvatarUploadService>().As<IAvatarUploadService>().SingleInstance();
        builder.RegisterType<ImapServiceProvider>().As<IImapServiceProvider>().SingleInstance();
        builder.RegisterType<EmailMigrationService>().As<IEmailMigrationService>().SingleInstance();
        builder.RegisterType<EmailCanonicalNameService>().As<IEmailCanonicalNameService>().SingleInstance();
        builder.RegisterType<ScheduleRefreshEmailFolder>().As<IScheduleRefreshEmailFolder>().SingleInstance();

        // One AddressBookService instance serves both IAddressBookService and
        // IAddressBookProvider, so entries held through one interface are visible through the
        // other.
        builder.RegisterType<AddressBookService>().As<IAddressBookService>().As<IAddressBookProvider>().SingleInstance();

        EmailServerIntegrations(builder);

        builder.RegisterType<ChatUserManager>().As<IChatUserManager>().SingleInstance();
        // A single LocalLogger backs every consumer of ILocalLogger, so whatever state or output
        // it holds is shared by all of them.
        builder.RegisterType<Storage.Server.Services.Impl.Common.LocalLogger>().As<Storage.Server.Contracts.ILocalLogger>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Chats.PinnedChatsService>().As<IPinnedChatsService>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Managers.SubscriptionManager>().As<ISubscriptionManager>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Managers.ChatManager>().As<IChatManager>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Managers.ChatMemberManager>().As<IChatMemberManager>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Managers.UserRelationManager>().As<IUserRelationManager>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Impl.Contacts.ContactAccessService>().As<Storage.Server.Services.Contacts.IContactAccessService>().SingleInstance();
        // ContactManager is registered under the Contracts.V2 IContactManager. A consumer asking
        // for a different IContactManager, such as one from another namespace, is not served by
        // this line.
        builder.RegisterType<Storage.Server.Services.Impl.Managers.ContactManager>().As<Storage.Server.Contracts.V2.IContactManager>().SingleInstance();
        builder.RegisterType<Storage.Server.Services.Chats.Impl.ChatCallsManager>().As<IChatCallsManager>().SingleInstance();
        builder.RegisterType<DeviceManager>().As<IDeviceManager>().SingleInstance();
        builder.RegisterType<EmailBuilder>().As<IEmailBuilder>().SingleInstance();
        // UserService, IUserService and IAuthTokenService here are the alias targets chosen by the
        // using directives at the top of the file, so these two lines register the classes named
        // there and not same-named types in other imported namespaces.
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<AuthTokenService>().As<IAuthTokenService>().SingleInstance();
        builder.RegisterType<RegistrationManager>().As<IRegistrationManager>().SingleInstance();
        builder.RegisterType<BalancerSettings>().As<IBalancerSettings>().SingleInstance();
        builder.RegisterType<BalancerProvider>().As<IBalancerProvider>().SingleInstance();
        builder.RegisterType<ProjectService>()
            .As<IProjectService>()
            .SingleInstance();
        builder.RegisterType<RequestSourceContext>().As<IRequestSourceContext>().SingleInstance();
        builder.RegisterType<McpAuditService>().As<IMcpAuditService>().SingleInstance();
        builder.RegisterType<ProjectAccessRightService>().As<IProjectAccessRightService>().SingleInstance();
        builder.RegisterType<ProjectSavedFilterService>()
            .As<IProjectSavedFilterService>()
            .SingleInstance();
        builder.RegisterType<ProjectCapacityService>()
            .As<IProjectCapacityService>()
            .SingleInstance();
        builder.RegisterType<UserAbsenceService>()
            .As<IUserAbsenceService>()
            .SingleInstance();
        builder.RegisterType<WorkCalendarService>()
            .As<IWorkCalendarService>()
            .SingleInstance();
        // project export
        builder.RegisterType<ProjectTaskExportFieldHelper>()
            .As<IProjectTaskExportFieldHelper>()
            .SingleInstance();
        // The export field helper registered just above comes from the processing layer's
        // TasksExport helpers namespace, so this host's container also carries that
        // processing-layer type alongside the export service.
        builder.RegisterType<ProjectExportService>()
            .As<IProjectExportService>()
            .SingleInstance();
        builder.RegisterType<ProjectCacheService>()
            .As<IProjectCacheService>()
            .SingleInstance();
        builder.RegisterType<ConvertFileService>()
            .As<IConvertFileService>()
            .SingleInstance();
        builder.RegisterType<ProjectNotificationsService>()
            .As<IProjectNotificationsService>()
            .SingleInstance();
        builder.RegisterType<MessageSettingsService>()
            .As<IMessageSettingsService>()
            .SingleInstance();
        builder.RegisterType<SearchContactsService>()
            .As<ISearchContactsService>()
            .SingleInstance();
        // The interface is fully qualified to Storage.Server.Contracts.V2.Users, so only consumers
        // of that IAvatarManager receive AvatarManager.
        builder.RegisterType<AvatarManager>()
            .As<Storage.Server.Contracts.V2.Users.IAvatarManager>()
            .SingleInstance();
        builder.RegisterType<SearchDocumentService>()
            .As<ISearchDocumentService>()
            .SingleInstance();
        // The interface is qualified to Impl.Contacts, so a consumer must name that
        // ISearchEmailService exactly to be given this instance.
        builder.RegisterType<SearchEmailService>()
            .As<Storage.Server.Services.Impl.Contacts.ISearchEmailService>()
            .SingleInstance();
        builder.RegisterType<IpFilterService>()
            .As<IIpFilterService>()
            .SingleInstance();
        builder.RegisterType<LocalNetworkService>()
            .As<ILocalNetworkService>()
            .SingleInstance();

        builder.RegisterType<ProjectFlexibleTableLinkService>()
            .As<IProjectFlexibleTableLinkService>()
            .SingleInstance();
        builder.RegisterType<GenericViewService>()
            .As<IGenericViewService>()
            .SingleInstance();
        builder.RegisterType<CustomViewService>()
            .As<ICustomViewService>()
            .SingleInstance();
        builder.RegisterType<UserAccessExcludesService>()
            .As<IUserAccessExcludesService>()
            .SingleInstance();
        builder.RegisterType<UserHiddenEntitiesService>()
            .As<IUserHiddenEntitiesService>()
            .SingleInstance();
        // The fully qualified Categories.ICategoryService keeps this registration tied to that
        // namespace's interface.
        builder.RegisterType<CategoryService>().As<Storage.Server.Services.Categories.ICategoryService>().SingleInstance();
        builder.RegisterType<CategoryLinkService>().As<ICategoryLinkService>().SingleInstance();
        builder.RegisterType<RecognitionDocumentService>().As<IRecognitionDocumentService>().SingleInstance();
    }

    /// <summary> Зарегистрировать почтовые соединения </summary>
    private static void EmailServerIntegrations(ContainerBuilder builder)
    {
        // The SSH, API and proxy integration services are each registered under their own
        // interface, so they coexist rather than replace one another; a consumer selects one by
        // the interface it asks for.
        builder.RegisterType<EmailServerIntegrationService>().As<IEmailServerIntegrationService>().SingleInstance();
        builder.RegisterType<EmailGroupServiceProxy>().As<IEmailGroupServiceProxy>().SingleInstance();
        builder.RegisterType<SshEmailServerIntegrationService>().As<ISshEmailServerIntegrationService>().SingleInstance();
        builder.RegisterType<ApiEmailServerIntegrationService>().As<IApiEmailServerIntegrationService>().SingleInstance();
        builder.RegisterType<EmailServiceProxy>().As<IEmailServiceProxy>().SingleInstance();

        // Сервиса интеграции для управления доменами командной консоли >>#209461 Сервис управления/восстановления пароля почтового ящика.
        builder.RegisterType<WebAuthServiceProxy>().As<Storage.Server.Services.Web.IWebAuthServiceProxy>().SingleInstance();
        builder.RegisterType<MailServerPasswordRulesService>().As<IMailServerPasswordRulesService>().SingleInstance();
    }

    /// <summary>
    /// Сервисы LDAP
    /// </summary>
    private static void LDapService(this ContainerBuilder builder)
    {
        // This is the only ILdapProviderAuthService registered here, and it is registered
        // regardless of esiaType, so LDAP consumers receive it whichever IAuth20Service was
        // chosen.
        builder.RegisterType<NovellLdapProviderAuthService>().As<ILdapProviderAuthService>().SingleInstance();
        builder.RegisterType<LdapExportService>().As<ILdapExportService>().SingleInstance();
    }

    /// <summary> Сервис импорта пользователей из внешних систем </summary>
    private static void ImportUsersService(ContainerBuilder builder)
    {
        // The export service and the favorites service with its two helpers are separate
        // singletons; the helpers are registered by interface, so the favorites service can take
        // them through IUserFavoritesProjectsHelper and IUserFavoritesCleanupHelper.
        builder.RegisterType<ExportUsersService>().As<IExportUsersService>().SingleInstance();
        builder.RegisterType<UserFavoritesService>().As<IUserFavoritesService>().SingleInstance();
        builder.RegisterType<UserFavoritesProjectsHelper>().As<IUserFavoritesProjectsHelper>().SingleInstance();
        builder.RegisterType<UserFavoritesCleanupHelper>().As<IUserFavoritesCleanupHelper>().SingleInstance();
    }

    /// <summary>
    /// Registers administration services (settings, quotas, module access, registration,
    /// confirmation, mail domains, permissions and menu tails), each under one interface with one
    /// shared instance. InstallServicesCommon invokes it between ImportUsersService and
    /// LDapService.
    /// </summary>
    private static void InstallAdmin(this ContainerBuilder builder)
    {
        builder.RegisterType<UserSettingsService>().As<IUserSettingsService>().SingleInstance();
        builder.RegisterType<SettingsService>().As<ISettingsService>().SingleInstance();
        builder.RegisterType<DirectoriesRetentionPeriodSettingsService>().As<IDirectoriesRetentionPeriodSettingsService>().SingleInstance();
        // The interface is qualified to Storage.Server.Contracts.Services.Files, so only consumers
        // of that IFileMigrationService receive FileMigrationService.
        builder.RegisterType<FileMigrationService>().As<Storage.Server.Contracts.Services.Files.IFileMigrationService>().SingleInstance();
        builder.RegisterType<UserQuotaService>().As<IUserQuotaService>().SingleInstance();
        builder.RegisterType<ModuleAccessService>().As<IModuleAccessService>().SingleInstance();
        builder.RegisterType<RegistrationService>().As<IRegistrationService>().SingleInstance();
        builder.RegisterType<EmailNotifyService>().As<IEmailNotifyService>().SingleInstance();
        builder.RegisterType<EmailDomainsService>().As<IEmailDomainsService>().SingleInstance();
        builder.RegisterType<ConfirmService>().As<IConfirmService>().SingleInstance();
        builder.RegisterType<ModuleUrlDataService>().As<IModuleUrlDataService>().SingleInstance();
        builder.RegisterType<UserPermissionService>().As<IUserPermissionService>().SingleInstance();
        builder.RegisterType<ExportUserOtherSystemService>().As<IExportUserOtherSystemService>().SingleInstance();
        builder.RegisterType<CommonSettingsService>().As<ICommonSettingsService>().SingleInstance();
        builder.RegisterType<QuotaRelationsService>()
            .As<IQuotaRelationsService>()
            .SingleInstance();
        builder.RegisterType<MenuTailsService>()
                .As<IMenuTailsService>()
                .SingleInstance();
    }

    /// <summary>
    /// Registers the policy service, its access check and its validation under plain interfaces,
    /// plus module-specific parts keyed by module. The general services resolve by interface; the
    /// module parts are found only by key.
    /// </summary>
    private static void InstallProhibitingPolicy(ContainerBuilder builder)
    {
        builder.RegisterType<ProhibitingPoliciesService>()
             .As<IProhibitingPoliciesService>()
             .SingleInstance();

        builder.RegisterType<ProhibitingPolicyCheckAccessService>()
            .As<IProhibitingPolicyCheckAccessService>()
            .SingleInstance();

        // Keyed by Modules.Disk: resolving IProhibitingPolicyModuleCheckAccessService without a
        // key finds nothing from this line, and consumers reach it through ResolveKeyed or an
        // IIndex lookup with Modules.Disk. Any other module key finds no service registered here,
        // so supporting another module means adding another keyed registration.
        builder.RegisterType<DiskProhibitingPolicyModuleCheckAccessService>()
            .Keyed<IProhibitingPolicyModuleCheckAccessService>(Modules.Disk)
            .SingleInstance();

        builder.RegisterType<ProhibitingPolicyValidationService>()
            .As<IProhibitingPolicyValidationService>()
            .SingleInstance();

        // Uses the same key as the check-access service, so a lookup with Modules.Disk on either
        // keyed interface returns the disk implementation. The two interfaces are still separate
        // services and share only the key.
        builder.RegisterType<DiskProhibitingPolicyModuleValidationParamsService>()
             .Keyed<IProhibitingPolicyModuleValidationParamsService>(Modules.Disk)
             .SingleInstance();
    }
}
