/*
 * Binds the data-access classes from the Storage.Dal.Postgre.Impl namespaces to their repository
 * interfaces in an Autofac ContainerBuilder, each as one shared instance per container. Three
 * public extension methods split the work by area: ChatServiceRepositoryPs, SettingsLoadPs (which
 * adds the e-mail stores through InitEmails) and RegisterRepositoryPs (which adds the payment
 * stores and calls RegisterFlexibleTables). The methods only record registrations on the builder.
 * Nothing is constructed until the container is built and a service is first resolved, so the
 * order in which a host calls these methods does not change what a constructor receives, unless a
 * service is registered twice.
 */
using Autofac;

namespace Storage.HostBase;

/// <summary>
/// Static because it only holds extension methods, which C# requires to live in a non-generic
/// static class. The methods return void, so calls cannot be chained. A host calls each method it
/// needs as a separate statement on the same builder before building the container.
/// </summary>
public static class RepositoryLoadPostgre
{
	/// <summary>
	/// Registers the chat, call, subscription, pinned-chat, recommendation, user-import and OAuth
	/// client/signing-key stores. A host that skips this method but resolves a class needing one of
	/// these interfaces gets a resolution error at that first resolve, not when the container is
	/// built, because Autofac does not check constructor dependencies at build time by default.
	/// </summary>
	public static void ChatServiceRepositoryPs(this ContainerBuilder builder)
	{
		// SingleInstance makes Autofac create the repository once, on first resolve, and hand
		// every later request the same object for the life of the container. Any constructor
		// dependencies it takes are therefore resolved once from the root scope and kept for that
		// whole time, so these classes are shared across all concurrent callers.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ConfirmRequestsRepository>().As<Storage.Server.Contracts.Chat.Repositories.IConfirmRequestsRepository>().SingleInstance();
		// The two user-import repositories are registered only here, not in RegisterRepositoryPs,
		// so a host must call this method to resolve them.
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserImport.UserImportOperationRepository>().As<Storage.Server.Dal.UserImport.IUserImportOperationRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserImport.UserImportBatchRepository>().As<Storage.Server.Dal.UserImport.IUserImportBatchRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.CodesRepository>().As<Storage.Server.Contracts.Chat.Repositories.ICodesRepository>().SingleInstance();
		// Only these two Auth repositories are registered in this method. The other Auth stores
		// (users, roles, tokens, devices, customers and access rights) are registered by
		// RegisterRepositoryPs, so OAuth code paths need both methods called on the same builder.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.ClientsRepository>().As<Storage.Server.Dal.Auth.IClientsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.OAuthSigningKeyRepository>().As<Storage.Server.Dal.Auth.IOAuthSigningKeyRepository>().SingleInstance();
		// The chat key and invitation stores that the built chat managers and handlers need.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatEncryptionRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatEncryptionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatInviteRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatInviteRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatMessageRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatMessageRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatLocationRepository>().As<Storage.Server.Dal.Chats.IChatLocationRepository>().SingleInstance();
		// The live-call store and the call-history store are separate components with separate
		// singleton instances, so they do not share in-memory state through the container.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatCallsRepository>().As<Storage.Server.Contracts.V2.Calls.IChatCallsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatCallsHistoryRepository>().As<Storage.Server.Contracts.V2.Calls.IChatCallsHistoryRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ClientApplicationTypesRepository>().As<Storage.Server.Contracts.Chat.Repositories.IClientApplicationTypesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatMemberRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatMemberRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatRoomRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatRoomRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.UserInterestsRepository>().As<Storage.Server.Contracts.Chat.Repositories.IUserInterestsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.UserSubscriptionRepository>().As<Storage.Server.Contracts.Chat.Repositories.IUserSubscriptionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.SubscriptionFeedRepository>().As<Storage.Server.Contracts.Chat.Repositories.ISubscriptionFeedRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.SubscriptionRepository>().As<Storage.Server.Contracts.Chat.Repositories.ISubscriptionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.PinnedChatsRepository>().As<Storage.Server.Contracts.Chat.Repositories.IPinnedChatsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatUserRelationsRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatUserRelationsRepository>().SingleInstance();
		// Registration order inside this method does not matter, even though ChatRepository comes
		// after the stores it may depend on. Autofac wires constructor arguments at resolve time
		// from the finished container, not from what was registered earlier on the builder.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Chats.ChatUserRecommendationRepository>().As<Storage.Server.Contracts.Chat.Repositories.IChatUserRecommendationRepository>().SingleInstance();
	}

	/// <summary>
	/// Registers the settings, feedback, news-feed, retention, directory-cleanup and DLP file
	/// stores, and first delegates the e-mail stores to InitEmails. This is the only path that
	/// registers the e-mail repositories, because InitEmails is private and has no other caller.
	/// </summary>
	public static void SettingsLoadPs(this ContainerBuilder builder)
	{
		// Placed first only by convention. Because these are plain registrations, moving the call
		// below the settings lines would produce the same container.
		builder.InitEmails();
		builder.RegisterType<Dal.Postgre.Impl.Settings.FeedbackRepository>().As<Server.Dal.Settings.IFeedbackRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.DeviceSettingsRepository>().As<Server.Dal.Settings.IDeviceSettingsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.CustomerSettingsRepository>().As<Server.Dal.Settings.ICustomerSettingsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.DlpSettingsRepository>().As<Server.Dal.Settings.IDlpSettingsRepository>().SingleInstance();
		// The three DLP file repositories live in the Dlp namespaces but are registered here with
		// the settings stores. Hosts that need DLP file processing must therefore call
		// SettingsLoadPs.
		builder.RegisterType<Dal.Postgre.Impl.Dlp.FileDlpCacheRepository>().As<Server.Dal.Dlp.IFileDlpCacheRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Dlp.FileDlpProcessingRepository>().As<Server.Dal.Dlp.IFileDlpProcessingRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Dlp.FileSharePendingRepository>().As<Server.Dal.Dlp.IFileSharePendingRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.UserSettingsRepository>().As<Server.Dal.Settings.IUserSettingsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.SettingsRepository>().As<Server.Dal.Settings.ISettingsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.NewsFeedRepository>().As<Server.Dal.Settings.INewsFeedRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Settings.DirectoriesRetentionPeriodSettingsRepository>().As<Server.Dal.Settings.IDirectoriesRetentionPeriodSettingsRepository>().SingleInstance();
		// A Files-namespace store registered with settings next to the retention-period settings
		// it sits beside. RegisterRepositoryPs registers the other Files stores but not this one.
		builder.RegisterType<Dal.Postgre.Impl.Files.DirectoryCleanupStateRepository>().As<Server.Dal.Files.IDirectoryCleanupStateRepository>().SingleInstance();
	}

	/// <summary>
	/// Private, so it can only be reached through SettingsLoadPs. It records one singleton
	/// registration per e-mail store on the builder it extends, plus the event counter-proposal
	/// store.
	/// </summary>
	private static void InitEmails(this ContainerBuilder builder)
	{
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailAttachmentRepository>().As<Server.Dal.Emails.IEmailAttachmentRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailServerRepository>().As<Server.Dal.Emails.IEmailServerRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailMessageRepository>().As<Server.Dal.Emails.IEmailMessageRepository>().SingleInstance();
		// Two As calls on one registration make a single component that is exposed under both
		// interfaces. With SingleInstance, resolving IUserEmailRepository and
		// IUserEmailAuthFailureRepository returns the same object, so state held in that instance
		// is shared between both views. Splitting this into two RegisterType calls would create
		// two separate instances.
		builder.RegisterType<Dal.Postgre.Impl.Emails.UserEmailRepository>().As<Server.Dal.Emails.IUserEmailRepository>().As<Server.Dal.Emails.IUserEmailAuthFailureRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailFolderRepository>().As<Server.Dal.Emails.IEmailFolderRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailFolderSyncStateRepository>().As<Server.Dal.Emails.IEmailFolderSyncStateRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.UserEmailSettingsRepository>().As<Server.Dal.Emails.IUserEmailSettingsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailBlockedSenderRepository>().As<Server.Dal.Emails.IEmailBlockedSenderRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailJunkRepository>().As<Server.Dal.Emails.IEmailJunkRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailAddressBookRepository>().As<Server.Dal.Emails.IEmailAddressBookRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailLabelRepository>().As<Server.Dal.Emails.IEmailLabelRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailDomainsRepository>().As<Server.Dal.Emails.IEmailDomainsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailTimeSentRepository>().As<Server.Dal.Emails.IEmailTimeSentRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailBackgroundTaskRepository>().As<Server.Dal.Emails.IEmailBackgroundTaskRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailTasksMapRepository>().As<Server.Dal.Emails.IEmailTasksMapRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailMessageSnoozeRepository>().As<Server.Dal.Emails.IEmailMessageSnoozeRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailMessageRevokeRepository>().As<Server.Dal.Emails.IEmailMessageRevokeRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailMessageSendItemsRepository>().As<Server.Dal.Emails.IEmailMessageSendItemsRepository>().SingleInstance();
		// An Events repository registered inside the e-mail group. IEventCounterProposalRepository
		// can therefore be resolved only in containers whose host called SettingsLoadPs, unlike
		// the other event stores registered by RegisterRepositoryPs.
		builder.RegisterType<Dal.Postgre.Impl.Events.EventCounterProposalRepository>().As<Server.Dal.Events.IEventCounterProposalRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Emails.EmailMessageAutoActionsRepository>().As<Server.Dal.Emails.IEmailMessageAutoActionsRepository>().SingleInstance();
	}
	/// <summary>
	/// Private. Its only caller is RegisterRepositoryPs, and the parameter name differs from the
	/// other methods without changing behaviour. Besides tenants, quotas, tariffs, orders and
	/// e-mail schedules, it also registers the message-settings store.
	/// </summary>
	private static void RegisterPaymentsPs(this ContainerBuilder containerBuilder)
	{
		containerBuilder.RegisterType<Storage.Dal.Postgre.Impl.Payments.EmailScheduleRepository>().As<Storage.Server.Contracts.Payments.Repositories.IEmailScheduleRepository>().SingleInstance();
		// A Messages-namespace store registered among payments. IMessageSettingsRepository is
		// available only when RegisterRepositoryPs runs, because that is the only route into this
		// method.
		containerBuilder.RegisterType<Dal.Postgre.Impl.Messages.MessageSettingsRepository>().As<Server.Dal.Messages.IMessageSettingsRepository>().SingleInstance();
		containerBuilder.RegisterType<Storage.Dal.Postgre.Impl.Payments.TenantRepository>().As<Storage.Server.Contracts.Payments.Repositories.ITenantRepository>().SingleInstance();
		containerBuilder.RegisterType<Storage.Dal.Postgre.Impl.Payments.TenantQuotaRepository>().As<Storage.Server.Contracts.Payments.Repositories.ITenantQuotaRepository>().SingleInstance();
		containerBuilder.RegisterType<Storage.Dal.Postgre.Impl.Payments.PaymentTariffRepository>().As<Storage.Server.Contracts.Payments.Repositories.IPaymentTariffRepository>().SingleInstance();
		containerBuilder.RegisterType<Storage.Dal.Postgre.Impl.Payments.PaymentOrderRepository>().As<Storage.Server.Contracts.Payments.Repositories.IPaymentOrderRepository>().SingleInstance();
	}

	/// <summary>
	/// Registers the general repositories along with the session and connection providers, then the
	/// payment stores through RegisterPaymentsPs and the flexible-table stores through
	/// RegisterFlexibleTables. It is the only method here that registers ISessionProvider and
	/// IConnectionProvider.
	/// </summary>
	public static void RegisterRepositoryPs(this ContainerBuilder builder)
	{
		// Short names such as Dal.Postgre... and Server.Dal... bind to Storage.Dal and
		// Storage.Server because C# searches the enclosing namespace Storage after
		// Storage.HostBase. Adding a namespace named Storage.HostBase.Dal or
		// Storage.HostBase.Server would make these short names look there first instead. The space
		// before > in the type argument has no effect.
		builder.RegisterType<Dal.Postgre.Impl.ProhibitingPolicies.ProhibitingPoliciesRepository >().As<Server.Dal.ProhibitingPolicies.Repositories.IProhibitingPoliciesRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.MenuTails.MenuTailsRepository>().As<Server.Dal.MenuTails.IMenuTailsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.AccessPolicies.AccessPoliciesRepository >().As<Server.Dal.AccessPolicies.Repositories.IAccessPoliciesRepository>().SingleInstance();
		// One SessionProvider instance answers both ISessionProvider and
		// ITransactionalSessionProvider. Repositories that request either interface therefore work
		// against the same provider object, and any session or transaction state it keeps is
		// visible through both. Registering the two interfaces separately would create two
		// providers.
		builder.RegisterType<Storage.Dal.Postgre.Impl.SessionProvider>().As<Storage.Server.Dal.ISessionProvider>().As<Storage.Server.Dal.ITransactionalSessionProvider>().SingleInstance();
		// The service is the concrete-side IConnectionProvider from Storage.Dal.Postgre.Impl, not
		// a Server.Dal contract, so only types from the implementation assemblies can request it.
		builder.RegisterType<Storage.Dal.Postgre.Impl.ConnectionProvider>().As<Storage.Dal.Postgre.Impl.IConnectionProvider>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.PermissionRoles.PermissionRoleRepository>().As<Server.Dal.PermissionRoles.IPermissionRoleRepository>().SingleInstance();

		#region Payments
		// The region only groups lines in the editor. The call simply runs the six payment-area
		// registrations at this point on the same builder.
		builder.RegisterPaymentsPs();
		#endregion

		builder.RegisterType<Dal.Postgre.Impl.Geo.GeoNamesRepository>().As<Server.Dal.Geo.IGeoNamesRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Reactions.UserReactionRepository>().As<Server.Dal.Reactions.IUserReactionRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Favorites.UserFavoriteRepository>().As<Server.Dal.Favorites.IUserFavoriteRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Reads.UserReadRepository>().As<Server.Dal.Reads.IUserReadRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Messages.TaskRepository>().As<Server.Contracts.UserTasks.ITaskRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Messages.ShortLinkRepository>().As<Server.Contracts.Chat.Repositories.IShortLinkRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Licenses.LicenseRepository>().As<Server.Dal.Licenses.ILicenseRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Avatars.AvatarsRepository>().As<Server.Dal.Avatars.IAvatarsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Contacts.ContactRepository>().As<Server.Dal.Contacts.IContactRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Notifications.EventNotificationRepository>().As<Server.Dal.Notifications.IEventNotificationRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Notifications.NotificationRepository>().As<Server.Dal.Notifications.INotificationRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Notifications.UserTelegramRepository>().As<Server.Dal.Notifications.IUserTelegramRepository>().SingleInstance();
		// The file and preview stores are registered here, while the directory, document, export
		// and link stores follow further down. All of them share the container lifetime through
		// SingleInstance.
		builder.RegisterType<Dal.Postgre.Impl.Files.FileRepository>().As<Server.Dal.Files.IFileRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Files.FilePreviewRepository>().As<Server.Dal.Files.IFilePreviewRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventAttendingRepository>().As<Server.Dal.Events.IEventAttendingRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Calendars.UserAddressBookRepository>().As<Server.Dal.Addresses.IUserAddressBookRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Calendars.CalendarRepository>().As<Storage.Server.Dal.Calendars.ICalendarRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Calendars.CalendarListVisibilityRepository>().As<Storage.Server.Dal.Calendars.ICalendarListVisibilityRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventCategoryRepository>().As<Server.Dal.Events.IEventCategoryRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventRecurringRepository>().As<Server.Dal.Events.IEventRecurringRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventExceptionRepository>().As<Server.Dal.Events.IEventExceptionRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventRepository>().As<Server.Dal.Events.IEventRepository>().SingleInstance();


		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.DirectoryHierarchyRepository>().As<Storage.Server.Dal.Files.IDirectoryHierarchyRepository>().SingleInstance();
		// One instance serves both IDocumentDirectoryRepository and
		// IDocumentHierarchyStateRepository, so code resolving either interface reads and writes
		// through the same object.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.DocumentDirectoryRepository>().As<Storage.Server.Dal.Files.IDocumentDirectoryRepository>().As<Storage.Server.Dal.Files.IDocumentHierarchyStateRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.StorageConfigurationRepository>().As<Storage.Server.Dal.Files.IStorageConfigurationRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.LinkItemRepository>().As<Storage.Server.Dal.Files.ILinkItemRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.ExternalLinkStatisticsRepository>().As<Storage.Server.Dal.Files.IExternalLinkStatisticsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.ExternalLinkSearchFiltersRepository>().As<Storage.Server.Dal.Files.IExternalLinkSearchFiltersRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.ExportedDirectoryRepository>().As<Storage.Server.Dal.Files.IExportedDirectoryRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.ExportedDocumentRepository>().As<Storage.Server.Dal.Files.IExportedDocumentRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.DocumentRepository>().As<Storage.Server.Dal.Files.IDocumentRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.DocumentVersionRepository>().As<Storage.Server.Dal.Files.IDocumentVersionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.RoleAccessRightsRepository>().As<Storage.Server.Dal.Auth.IRoleAccessRightsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.UserAccessRightsRepository>().As<Storage.Server.Dal.Auth.IUserAccessRightsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserActions.UserActionRepository>().As<Storage.Server.Dal.UserActions.IUserActionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserActions.DocumentMonitoringRepository>().As<Storage.Server.Dal.UserActions.IDocumentMonitoringRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Core.StatisticRepository>().As<Storage.Server.Dal.Core.IStatisticRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Core.ApplicationRepository>().As<Storage.Server.Dal.Core.IApplicationRepository>().SingleInstance();
		// A single AccessTokenRepository instance is exposed as IAccessTokenRepository,
		// IUserSessionRepository and IConnectionRepository. All three interfaces resolve to the
		// same object. Removing one As call would leave every consumer of that interface unable to
		// resolve it, and the others would be unaffected.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.AccessTokenRepository >().As<Storage.Server.Dal.Auth.IAccessTokenRepository >().As<Storage.Server.Dal.Auth.IUserSessionRepository>().As<Storage.Server.Dal.Auth.IConnectionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.AuthConfigurationRepository>().As<Storage.Server.Dal.Auth.IAuthConfigurationRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.CustomerRepository>().As<Storage.Server.Dal.Auth.ICustomerRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Groups.GroupRepository >().As<Storage.Server.Dal.Groups.IGroupRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.GenericViews.GenericViewRepository>().As<Storage.Server.Dal.GenericViews.IGenericViewRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.UserRepository >().As<Storage.Server.Dal.Auth.IUserRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.DeviceRepository>().As<Storage.Server.Dal.Auth.IDeviceRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.RoleRepository>().As<Storage.Server.Dal.Auth.IRoleRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.ClientApplications.ClientApplicationsRepository >().As<Server.Dal.ClientApplications.IClientApplicationsRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Addresses.UploadAddressRepository >().As<Server.Dal.Addresses.IUploadAddressRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Addresses.AddressRepository>().As<Storage.Server.Dal.Addresses.IAddressRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Profile.ProfileFiltersRepository >().As<Server.Dal.Profile.IProfileFiltersRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Profile.ProfileUsersRepository>().As<Server.Dal.Profile.IProfileUsersRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Auth.AuthUserActionsRepository>().As<Storage.Server.Dal.Auth.IAuthUserActionsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Users.UserPositionsRepository >().As<Storage.Server.Dal.Users.IUserPositionsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserQuotas.UserQuotasRepository>().As<Storage.Server.Dal.UserQuotas.IUserQuotasRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Recalc.RecalcRequestRepository>().As<Storage.Server.Dal.Recalc.IRecalcRequestRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.FileGroups.FileGroupsRepository>().As<Storage.Server.Dal.FileGroups.IFileGroupsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.FileUploadPolicies.FileUploadPolicyRepository>().As<Storage.Server.Dal.FileUploadPolicies.IFileUploadPolicyRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserQuotas.QuotaFileGroupsRepository>().As<Storage.Server.Dal.UserQuotas.IQuotaFileGroupsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectAttachmentRepository>().As<Storage.Server.Dal.Projects.IProjectAttachmentRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectLabelRepository>().As<Storage.Server.Dal.Projects.IProjectLabelRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectSavedFilterRepository>().As<Storage.Server.Dal.Projects.IProjectSavedFilterRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectCapacityRepository>().As<Storage.Server.Dal.Projects.IProjectCapacityRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.UserAbsenceRepository>().As<Storage.Server.Dal.Projects.IUserAbsenceRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.WorkCalendarRepository>().As<Storage.Server.Dal.Projects.IWorkCalendarRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectRepository>().As<Storage.Server.Dal.Projects.IProjectRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectSprintRepository>().As<Storage.Server.Dal.Projects.IProjectSprintRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectTaskActivityRepository>().As<Storage.Server.Dal.Projects.IProjectTaskActivityRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectTaskAttributeRepository >().As<Storage.Server.Dal.Projects.IProjectTaskAttributeRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectTaskLabelLinksRepository>().As<Storage.Server.Dal.Projects.IProjectTaskLabelLinkRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectTaskRepository>().As<Storage.Server.Dal.Projects.IProjectTaskRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Events.EventEmailInviteRepository>().As<Server.Dal.Events.IEventEmailInviteRepository>().SingleInstance();
		// The LDAP sync schedule and sync result stores are registered as a pair here, and neither
		// is registered by any other method in this class.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Import.LdapSyncScheduleRepository>().As<Storage.Server.Dal.Import.ILdapSyncScheduleRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Import.LdapSyncResultRepository>().As<Storage.Server.Dal.Import.ILdapSyncResultRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Notifications.ProductNotificationRepository>().As<Storage.Server.Dal.Notifications.IProductNotificationRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserQuotas.QuotaRelationsRepository>().As<Storage.Server.Dal.UserQuotas.IQuotaRelationsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Users.UserDataMigrationsRepository>().As<Storage.Server.Dal.Users.IUserDataMigrationsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Users.UserDataFileMigrationHistoryRepository>().As<Storage.Server.Dal.Users.IUserDataFileMigrationHistoryRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Notifications.UserEventNotificationsRepository>().As<Storage.Server.Dal.Notifications.IUserEventNotificationsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Pages.PagesRepository>().As<Storage.Server.Dal.Pages.IPagesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectSettingsRepository>().As<Storage.Server.Dal.Projects.IProjectSettingsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectGitLabIntegrationRepository>().As<Storage.Server.Dal.Projects.IProjectGitLabIntegrationRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Projects.ProjectFlexibleTableLinkRepository>().As<Storage.Server.Dal.Projects.IProjectFlexibleTableLinkRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.MigratedFilesRepository>().As<Storage.Server.Dal.Files.IMigratedFilesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Core.EntityLifetimeRepository>().As<Storage.Server.Dal.Core.IEntityLifetimeRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.CustomViews.CustomViewRepository>().As<Storage.Server.Dal.CustomViews.ICustomViewRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserAccessExcludes.UserAccessExcludesRepository>().As<Storage.Server.Dal.UserAccessExcludes.IUserAccessExcludesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserHiddenEntities.UserHiddenEntitiesRepository>().As<Storage.Server.Dal.UserHiddenEntities.IUserHiddenEntitiesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Departments.DepartmentsRepository>().As<Storage.Server.Dal.Departments.IDepartmentsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Widgets.WidgetRepository>().As<Storage.Server.Dal.Widgets.IWidgetRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.SearchQueryStatistics.SearchQueryStatisticRepository>().As<Storage.Server.Dal.SearchQueryStatistics.ISearchQueryStatisticRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.UserNotes.UserNotesRepository>().As<Storage.Server.Dal.UserNotes.IUserNotesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.McpAction.McpActionLogRepository>().As<Storage.Server.Dal.McpAction.IMcpActionLogRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Locks.ProcessRegistryRepository>().As<Storage.Server.Dal.Locks.IProcessRegistryRepository>().SingleInstance();
		builder.RegisterType<Dal.Postgre.Impl.Notifications.EventReminderRepository>().As<Server.Dal.Notifications.IEventReminderRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Locks.LockStatRepository>().As<Storage.Server.Dal.Locks.ILockStatRepository>().SingleInstance();
		// The namespace and type names are spelled EnititiesEventsSubscription, and the As<> and
		// RegisterType<> arguments must match that spelling exactly.
		builder.RegisterType<Storage.Dal.Postgre.Impl.EnititiesEventsSubscription.EnititiesEventsSubscriptionRepository>().As<Storage.Server.Contracts.EnititiesEventsSubscription.Repositories.IEnititiesEventsSubscriptionRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.EnititiesEventsSubscription.SubscribedEntitiesRepository>().As<Storage.Server.Contracts.EnititiesEventsSubscription.Repositories.ISubscribedEntitiesRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.EnititiesEventsSubscription.SubscribedEntityEventNotificationErrorsRepository>().As<Storage.Server.Contracts.EnititiesEventsSubscription.Repositories.ISubscribedEntityEventNotificationErrorsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.EnititiesEventsSubscription.EntityEventRepository>().As<Storage.Server.Contracts.EnititiesEventsSubscription.Repositories.IEntityEventRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Files.ExternalLinkDocumentsRepository>().As<Storage.Server.Dal.Files.IExternalLinkDocumentsRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Categories.CategoryRepository>().As<Storage.Server.Dal.Categories.ICategoryRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Categories.CategoryEntityLinkRepository>().As<Storage.Server.Dal.Categories.ICategoryEntityLinkRepository>().SingleInstance();
		// The seven federation stores (tokens, apply, outbox, snapshot, servers, change log,
		// replication cursor) are each registered as separate singletons, so none of them shares
		// an instance with another.
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationUserTokenRepository>().As<Storage.Server.Dal.Federation.IFederationUserTokenRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationApplyRepository>().As<Storage.Server.Dal.Federation.IFederationApplyRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationOutboxRepository>().As<Storage.Server.Dal.Federation.IFederationOutboxRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationSnapshotRepository>().As<Storage.Server.Dal.Federation.IFederationSnapshotRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationServerRepository>().As<Storage.Server.Dal.Federation.IFederationServerRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.FederationChangeLogRepository>().As<Storage.Server.Dal.Federation.IFederationChangeLogRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.Federation.ReplicationCursorRepository>().As<Storage.Server.Dal.Federation.IReplicationCursorRepository>().SingleInstance();

		// Called last, so every container built through RegisterRepositoryPs also gets the four
		// flexible-table stores. If a host also calls RegisterFlexibleTables itself, each
		// interface gets a second registration. Autofac then resolves a single dependency from the
		// last registration and an IEnumerable request from all of them, with each registration
		// keeping its own singleton.
		builder.RegisterFlexibleTables();
	}

	/// <summary>
	/// Public, so a host can register only the flexible-table stores without the rest of
	/// RegisterRepositoryPs. It records four singleton registrations, one per flexible-table
	/// interface, on the given builder.
	/// </summary>
	public static void RegisterFlexibleTables(this ContainerBuilder builder)
	{
		// The four repositories are independent components, and the value, entity, field and table
		// stores do not share an instance even though they cover one feature.
		builder.RegisterType<Storage.Dal.Postgre.Impl.FlexibleTables.FlexibleFieldValueRepository>().As<Storage.Server.Dal.FlexibleTables.IFlexibleFieldValueRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.FlexibleTables.FlexibleTableEntityRepository>().As<Storage.Server.Dal.FlexibleTables.IFlexibleTableEntityRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.FlexibleTables.FlexibleTableFieldRepository>().As<Storage.Server.Dal.FlexibleTables.IFlexibleTableFieldRepository>().SingleInstance();
		builder.RegisterType<Storage.Dal.Postgre.Impl.FlexibleTables.FlexibleTableRepository>().As<Storage.Server.Dal.FlexibleTables.IFlexibleTableRepository>().SingleInstance();
	}
}
