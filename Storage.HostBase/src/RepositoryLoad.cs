/*
 * Builds the Autofac registrations for the storage host's repositories and services, picking
 * implementations by the static IsMs flag. RegisterRepository is the entry point: it adds the
 * CsSettings and CommunityServer repositories, sets an Npgsql switch, and registers the Ps
 * repository set and, when IsMs is true, the Ms set after it. It then calls ChatServiceRepository,
 * which loads settings, installs the payment and e-mail services and registers chat repositories
 * in the same Ps-then-Ms order. Autofac resolves a service to its most recent registration, so
 * that order decides which class serves each interface. RepositoryLoadMsSql holds the Ms-side
 * methods.
 */
using System;
using Autofac;
using Payments.Services;
using Storage.Server.Contracts.Payments;
using Storage.Server.Dal.Impl.Core;
using Storage.Server.Dal.Export.CommunityServer;
using Storage.Server.Dal.Impl.Calendars;
using Storage.Server.Dal.Impl.Favorites;
using Storage.Server.Dal.Impl.Files;
using Storage.Server.Dal.Impl.GenericViews;
using Storage.Server.Dal.Impl.Groups;
using Storage.Server.Dal.Impl.Messages;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Groups;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Messages;
using Storage.Server.Dal.UserActions;
using Storage.Server.Processing;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Payments;
using Storage.Server.Services.Impl.UserActions;
using Storage.Server.Services.UserActions;
using Bsa.Search.Core.Rest;
using Storage.Dal.Postgre.Impl;
using Microsoft.Extensions.Hosting;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Avatars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.CustomViews;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Export.CommunityServer;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Geo;
using Storage.Server.Dal.GenericViews;
using Storage.Server.Dal.Groups;
using Storage.Server.Dal.Impl.Addresses;
using Storage.Server.Dal.Impl.Auth;
using Storage.Server.Dal.Impl.Avatars;
using Storage.Server.Dal.Impl.Contacts;
using Storage.Server.Dal.Impl.Core;
using Storage.Server.Dal.Impl.CustomViews;
using Storage.Server.Dal.Impl.Emails;
using Storage.Server.Dal.Impl.Events;
using Storage.Server.Dal.Impl.Favorites;
using Storage.Server.Dal.Impl.Files;
using Storage.Server.Dal.Impl.Geo;
using Storage.Server.Dal.Impl.GenericViews;
using Storage.Server.Dal.Impl.Groups;
using Storage.Server.Dal.Impl.Licenses;
using Storage.Server.Dal.Impl.Messages;
using Storage.Server.Dal.Impl.Notifications;
using Storage.Server.Dal.Impl.Projects;
using Storage.Server.Dal.Impl.Reactions;
using Storage.Server.Dal.Impl.Reads;
using Storage.Server.Dal.Impl.Profile;
using Storage.Server.Dal.Impl.Projects;
using Storage.Server.Dal.Impl.Settings;
using Storage.Server.Dal.Impl.UserAccessExcludes;
using Storage.Server.Dal.Impl.UserActions;
using Storage.Server.Dal.Impl.UserQuotas;
using Storage.Server.Dal.Impl.Users;
using Storage.Server.Dal.Licenses;
using Storage.Server.Dal.Messages;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Reactions;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Dal.Users;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Impl.Chats;
using Storage.Server.Services.Impl.Common;

namespace Storage.HostBase
{
    /// <summary>
    /// Process-wide static helper: its flags are public static fields, so whatever value they hold
    /// applies to every container built while it holds.
    /// </summary>
    public static class RepositoryLoad
    {
        public static bool IsLocalFs;
        public static bool IsS3;

        /// <summary>
        /// Selects the registration path and must be assigned before RegisterRepository runs; it is
        /// read only while registrations are being added, so changing it afterwards does not alter
        /// a container already built. Left at its default of false, only the Ps sets are
        /// registered.
        /// </summary>
        public static bool IsMs;

        /// <summary>
        /// Called last from RegisterRepository, so the settings, service and chat registrations
        /// made here come after every repository registration and become the defaults for any
        /// interface registered both here and earlier.
        /// </summary>
        private static void ChatServiceRepository(this ContainerBuilder builder)
        {
            builder.SettingsLoad();
            InstallServices(builder);

            // The Ms call has to follow the Ps one: with both present, IConfirmRequestsRepository,
            // ICodesRepository and IClientsRepository resolve to the classes
            // ChatServiceRepositoryMs adds, even if ChatServiceRepositoryPs registered them too.
            if (IsMs)
            {
                // The chat repositories that 011 lacks stay on 005 (see RegisterRepository).
                builder.ChatServiceRepositoryPs();
                builder.ChatServiceRepositoryMs();
            }
            else
            {
                // Without IsMs only the Ps chat registrations exist in the container.
                builder.ChatServiceRepositoryPs();
            }


        }

        /// <summary>
        /// Identical on both paths. Each service is SingleInstance, so for example every consumer
        /// of IPaymentService shares the one PaymentService that Autofac builds on first
        /// resolution, and its own dependencies are taken from the root scope.
        /// </summary>
        private static void InstallServices(ContainerBuilder builder)
        {
            builder.RegisterType<PaymentService>().As<IPaymentService>().SingleInstance();
            builder.RegisterType<EshopPaymentServiceProxy>().As<IPaymentServiceProxy>().SingleInstance();

            builder.RegisterType<R7CommonServiceSettings>().As<IR7CommonServiceSettings>().SingleInstance();
            builder.RegisterType<R7CommonService>().As<IR7CommonService>().SingleInstance();
            //Регистрация прокси для отправки е-майлов через сервис оплаты
            builder.RegisterType<EmailSenderService>().As<IEmailSenderService>().SingleInstance();
        }

        /// <summary>
        /// Follows the same Ps-then-Ms order as the repositories: with IsMs true, SettingsLoadMs
        /// runs second, so its classes become the defaults for interfaces both calls register.
        /// </summary>
        private static void SettingsLoad(this ContainerBuilder builder)
        {
            if (IsMs)
            {
                builder.SettingsLoadPs();
                builder.SettingsLoadMs();
            }
            else
            {
                // Without IsMs only SettingsLoadPs runs, so no Ms settings class is registered.
                builder.SettingsLoadPs();

            }


        }

        /// <summary>
        /// The only public method of RepositoryLoad and the place where registration order is
        /// fixed. Worked case with IsMs true: if RegisterRepositoryPs and RegisterRepositoryMs both
        /// register IUserRepository, resolving it returns the UserRepository from the Ms call,
        /// while IEnumerable&lt;IUserRepository&gt; still yields both registrations.
        /// </summary>
        public static void RegisterRepository(this ContainerBuilder builder)
        {
            // Added before either branch on both paths; a later registration of
            // ICsSettingsRepository or ICommunityServerRepository would replace these as the
            // default.
            builder.RegisterType<CsSettingsRepository>().As<ICsSettingsRepository>().SingleInstance();
            builder.RegisterType<CommunityServerRepository>().As<ICommunityServerRepository>().SingleInstance();

            if (IsMs)
            {
                // 011 holds SQL Server classes for part of the repositories only: the PostgreSQL ones of 005 are
                // registered first for the rest (they need their PostgreSQL connection when called), and the 011
                // registrations after them are the ones that resolve.
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                builder.RegisterRepositoryPs();
                // Must stay after RegisterRepositoryPs; with the two calls swapped, the Ps classes
                // would become the defaults for every interface both register.
                builder.RegisterRepositoryMs();
            }
            else
            {
                // The switch is set on both paths during container setup, before any repository
                // can be resolved and open a connection; Npgsql reads it when its static state
                // first initializes, and as an AppContext switch it applies to the whole process.
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                builder.RegisterRepositoryPs();
            }

            // Runs after all repository registrations on either path, so settings and chat
            // registrations override repository registrations of the same interface.
            builder.ChatServiceRepository();

        }




    }
    
    /// <summary>
    /// Registration methods for the Ms implementations. RepositoryLoad invokes them only when IsMs
    /// is true, and each time after the matching Ps call; every registration here is
    /// SingleInstance.
    /// </summary>
    public static class RepositoryLoadMsSql
    {
        /// <summary>
        /// Covers three chat interfaces; called alone, without ChatServiceRepositoryPs, it would
        /// register only these three.
        /// </summary>
        public static void ChatServiceRepositoryMs(this ContainerBuilder builder)
        {
            builder.RegisterType<ConfirmRequestsRepository>().As<IConfirmRequestsRepository>().SingleInstance();
            builder.RegisterType<CodesRepository>().As<ICodesRepository>().SingleInstance();
            builder.RegisterType<ClientsRepository>().As<IClientsRepository>().SingleInstance();
        }

        /// <summary>
        /// Registers a single repository and is invoked first inside RegisterRepositoryMs.
        /// </summary>
        public static void RegisterPaymentsMs(this ContainerBuilder containerBuilder)
        {
            containerBuilder.RegisterType<MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();
        }

        /// <summary>
        /// Adds the e-mail repositories through InitEmailsMs, then four more repositories;
        /// SettingsLoad calls it after SettingsLoadPs so these classes take precedence where
        /// interfaces overlap.
        /// </summary>
        public static void SettingsLoadMs(this ContainerBuilder builder)
        {
            InitEmailsMs(builder);

            builder.RegisterType<FeedbackRepository>().As<IFeedbackRepository>().SingleInstance();
            builder.RegisterType<DeviceSettingsRepository>().As<IDeviceSettingsRepository>().SingleInstance();
            builder.RegisterType<CustomerSettingsRepository>().As<ICustomerSettingsRepository>().SingleInstance();
            builder.RegisterType<UserSettingsRepository>().As<IUserSettingsRepository>().SingleInstance();
        }

        /// <summary>
        /// Each of these thirteen lines names a different interface, so their order only affects
        /// IEnumerable enumeration order, not which class resolves.
        /// </summary>
        public static void InitEmailsMs(this ContainerBuilder builder)
        {
            builder.RegisterType<EmailAttachmentRepository>().As<IEmailAttachmentRepository>().SingleInstance();
            builder.RegisterType<EmailServerRepository>().As<IEmailServerRepository>().SingleInstance();
            builder.RegisterType<EmailMessageRepository>().As<IEmailMessageRepository>().SingleInstance();
            builder.RegisterType<UserEmailRepository>().As<IUserEmailRepository>().SingleInstance();
            builder.RegisterType<EmailFolderRepository>().As<IEmailFolderRepository>().SingleInstance();
            builder.RegisterType<UserEmailSettingsRepository>().As<IUserEmailSettingsRepository>().SingleInstance();
            builder.RegisterType<EmailAddressBookRepository>().As<IEmailAddressBookRepository>().SingleInstance();
            builder.RegisterType<EmailLabelRepository>().As<IEmailLabelRepository>().SingleInstance();
            builder.RegisterType<EmailDomainsRepository>().As<IEmailDomainsRepository>().SingleInstance();
            builder.RegisterType<EmailTimeSentRepository>().As<IEmailTimeSentRepository>().SingleInstance();
            builder.RegisterType<EmailMessageSnoozeRepository>().As<IEmailMessageSnoozeRepository>().SingleInstance();
            builder.RegisterType<EmailMessageRevokeRepository>().As<IEmailMessageRevokeRepository>().SingleInstance();
			builder.RegisterType<EmailMessageAutoActionsRepository>().As<IEmailMessageAutoActionsRepository>().SingleInstance();
        }


        /// <summary>
        /// Runs right after RegisterRepositoryPs: each interface listed here resolves to the class
        /// registered here, while an interface absent from this list keeps whatever the Ps set
        /// registered. No interface in this method is mapped to two different classes, so
        /// reordering lines here does not change resolution.
        /// </summary>
        public static void RegisterRepositoryMs(this ContainerBuilder builder)
        {
            builder.RegisterPaymentsMs();

            // Like every repository in this method, these are singletons built on first resolution
            // and then shared by all consumers, concurrent ones included, for the container's
            // life.
            builder.RegisterType<GeoNamesRepository>().As<IGeoNamesRepository>().SingleInstance();
            builder.RegisterType<UserReactionRepository>().As<IUserReactionRepository>().SingleInstance();
            builder.RegisterType<UserFavoriteRepository>().As<IUserFavoriteRepository>().SingleInstance();
            builder.RegisterType<UserReadRepository>().As<IUserReadRepository>().SingleInstance();

            builder.RegisterType<TaskRepository>().As<ITaskRepository>().SingleInstance();

            builder.RegisterType<ShortLinkRepository>().As<IShortLinkRepository>().SingleInstance();

            builder.RegisterType<LicenseRepository>().As<ILicenseRepository>().SingleInstance();


            builder.RegisterType<AvatarsRepository>().As<IAvatarsRepository>().SingleInstance();
            builder.RegisterType<ContactRepository>().As<IContactRepository>().SingleInstance();

            builder.RegisterType<NotificationRepository>().As<INotificationRepository>().SingleInstance();
            builder.RegisterType<UserTelegramRepository>().As<IUserTelegramRepository>().SingleInstance();
            
            builder.RegisterType<FileRepository>().As<IFileRepository>().SingleInstance();
            builder.RegisterType<UserAddressBookRepository>().As<IUserAddressBookRepository>().SingleInstance();

            builder.RegisterType<CalendarRepository>().As<ICalendarRepository>().SingleInstance();

            builder.RegisterType<EventAttendingRepository>().As<IEventAttendingRepository>().SingleInstance();
            builder.RegisterType<EventCategoryRepository>().As<IEventCategoryRepository>().SingleInstance();
            builder.RegisterType<EventRecurringRepository>().As<IEventRecurringRepository>().SingleInstance();
            builder.RegisterType<EventExceptionRepository>().As<IEventExceptionRepository>().SingleInstance();
            builder.RegisterType<EventRepository>().As<IEventRepository>().SingleInstance();
            builder.RegisterType<MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();

            builder.RegisterType<DirectoryHierarchyRepository>().As<IDirectoryHierarchyRepository>().SingleInstance();
            builder.RegisterType<DocumentDirectoryRepository>().As<IDocumentDirectoryRepository>().SingleInstance();
            builder.RegisterType<LinkItemRepository>().As<ILinkItemRepository>().SingleInstance();
            builder.RegisterType<StorageConfigurationRepository>().As<IStorageConfigurationRepository>().SingleInstance();
            builder.RegisterType<ExportedDocumentRepository>().As<IExportedDocumentRepository>().SingleInstance();
            builder.RegisterType<DocumentRepository>().As<IDocumentRepository>().SingleInstance();

            builder.RegisterType<RoleAccessRightsRepository>().As<IRoleAccessRightsRepository>().SingleInstance();
            builder.RegisterType<UserAccessRightsRepository>().As<IUserAccessRightsRepository>().SingleInstance();

            builder.RegisterType<UserActionRepository>().As<IUserActionRepository>().SingleInstance();
            builder.RegisterType<StatisticRepository>().As<IStatisticRepository>().SingleInstance();
            builder.RegisterType<ApplicationRepository>().As<IApplicationRepository>().SingleInstance();

            builder.RegisterType<AccessTokenRepository>().As<IAccessTokenRepository>().SingleInstance();
            builder.RegisterType<CustomerRepository>().As<ICustomerRepository>().SingleInstance();
            builder.RegisterType<GroupRepository>().As<IGroupRepository>().SingleInstance();
            builder.RegisterType<GenericViewRepository>().As<IGenericViewRepository>().SingleInstance();
            builder.RegisterType<UserRepository>().As<IUserRepository>().SingleInstance();
            builder.RegisterType<DeviceRepository>().As<IDeviceRepository>().SingleInstance();
            builder.RegisterType<RoleRepository>().As<IRoleRepository>().SingleInstance();

            builder.RegisterType<UploadAddressRepository>().As<IUploadAddressRepository>().SingleInstance();
            builder.RegisterType<AddressRepository>().As<IAddressRepository>().SingleInstance();

            builder.RegisterType<ProfileFiltersRepository>().As<IProfileFiltersRepository>().SingleInstance();
            builder.RegisterType<ProfileUsersRepository>().As<IProfileUsersRepository>().SingleInstance();
            builder.RegisterType<AuthUserActionsRepository>().As<IAuthUserActionsRepository>().SingleInstance();

            builder.RegisterType<UserPositionsRepository>().As<IUserPositionsRepository>().SingleInstance();


            builder.RegisterType<UserQuotasRepository>().As<IUserQuotasRepository>().SingleInstance();


            //-- projects
            builder.RegisterType<ProjectAttachmentRepository>().As<IProjectAttachmentRepository>().SingleInstance();
            builder.RegisterType<ProjectLabelRepository>().As<IProjectLabelRepository>().SingleInstance();
            builder.RegisterType<ProjectRepository>().As<IProjectRepository>().SingleInstance();
            builder.RegisterType<ProjectSprintRepository>().As<IProjectSprintRepository>().SingleInstance();
            builder.RegisterType<ProjectTaskActivityRepository>().As<IProjectTaskActivityRepository>().SingleInstance();
            builder.RegisterType<ProjectTaskAttributeRepository>().As<IProjectTaskAttributeRepository>().SingleInstance();
            builder.RegisterType<ProjectTaskLabelLinkRepository>().As<IProjectTaskLabelLinkRepository>().SingleInstance();
            builder.RegisterType<ProjectTaskRepository>().As<IProjectTaskRepository>().SingleInstance();
            builder.RegisterType<ProductNotificationRepository>().As<IProductNotificationRepository>().SingleInstance();
            builder.RegisterType<ProjectSettingsRepository>().As<IProjectSettingsRepository>().SingleInstance();
            //-- /projects
            builder.RegisterType<ProjectFlexibleTableLinkRepository>().As<IProjectFlexibleTableLinkRepository>().SingleInstance();
            builder.RegisterType<MigratedFilesRepository>().As<IMigratedFilesRepository>().SingleInstance();

            builder.RegisterType<EntityLifetimeRepository>().As<IEntityLifetimeRepository>().SingleInstance();
            builder.RegisterType<CustomViewRepository>().As<ICustomViewRepository>().SingleInstance();

            // Last registration of the method; only the settings and chat registrations that
            // ChatServiceRepository adds afterwards can still replace the defaults set here.
            builder.RegisterType<UserAccessExcludesRepository>().As<IUserAccessExcludesRepository>().SingleInstance();
        }

    }
}
