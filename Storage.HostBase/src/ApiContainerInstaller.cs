/*
 * Registers the server's service implementations with an Autofac container as an extension on
 * ContainerBuilder, so the host wires them all in one call while setting up the container. Each
 * registration maps one concrete type to one interface and marks it SingleInstance, so every
 * resolve of that interface returns the same shared object for the container's life. The
 * authentication ticket cache is registered first through a private helper, followed by the
 * federation, email, health, CalDAV/CardDAV, quota, search and system monitoring services.
 */
using Autofac;
using DevGroup.iCalendar.CalDav.Server;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using DevGroup.CardDav;
using Microsoft.AspNetCore.Authentication;
using Storage.Server.Services;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl;
using ICacheService = Storage.Server.Services.ICache<string, Microsoft.AspNetCore.Authentication.AuthenticationTicket>;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Federation;
using Storage.Server.Services.Impl.SearchServices;
using Storage.Server.Services.Impl.Searcher;
using Storage.Server.Services.Impl.ServicesHealth;
using Storage.Server.Services.Impl.SystemMonitoring;
using Storage.Server.Services.Impl.UserQuotas;
using Storage.Server.Services.CardDav;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.ServicesHealth;
using Storage.Server.Services.SystemMonitoring;
using Storage.Server.Services.UserQuotas;

namespace Storage.HostBase
{
	public static class ApiContainerInstaller
	{
		/// <summary>
		/// Because every service here is a singleton, whatever it takes in its constructor is held
		/// for the container's lifetime; if a later registration targets the same interface,
		/// Autofac resolves that later one by default.
		/// </summary>
		public static void RegisterServiceApi(this ContainerBuilder builder, EsiaType esiaType)
		{
			InstallCache(builder);

			builder.RegisterType<FederationAdminService>()
				.As<IFederationAdminService>()
				.SingleInstance();

			builder.RegisterType<FederationSsoService>()
				.As<IFederationSsoService>()
				.SingleInstance();

			builder.RegisterType<FederationApiGateway>()
				.As<IFederationApiGateway>()
				.SingleInstance();

			builder.RegisterType<FederationApiClient>()
				.As<IFederationApiClient>()
				.SingleInstance();

			builder.RegisterType<FederationFeedService>()
				.As<IFederationFeedService>()
				.SingleInstance();

			builder.RegisterType<EmailDraftsService>()
				.As<IEmailDraftsService>()
				.SingleInstance();

			builder.RegisterType<CheckHealthService>()
				.As<ICheckHealthService>()
				.SingleInstance();

			// Service for Email Send
			builder.RegisterType<ShareEmailService>()
				.As<IShareEmailService>()
				.SingleInstance();

			builder.RegisterType<CalDavLocalService>()
				.As<ICalDavLocalService>()
				.SingleInstance();

			// Register CalDavSettings service as ICalDavSettings interface
			builder.RegisterType<CalDavSettings>()
				.As<ICalDavSettings>()
				.SingleInstance();

			builder.RegisterType<CardDavPrincipalProvider>()
				.As<ICardDavPrincipalProvider>()
				.SingleInstance();

			builder.RegisterType<QuotaValidateService>()
				.As<IQuotaValidateService>()
				.SingleInstance();

			builder.RegisterType<CombinedSearchService>()
				.As<ICombinedSearchService>()
				.SingleInstance();

			// Consumers depend only on IContactsIndexingService, so replacing the memory-backed
			// implementation means changing just this registration.
			builder.RegisterType<MemoryContactsIndexingService>()
				.As<IContactsIndexingService>()
				.SingleInstance();

			builder.RegisterType<EntitySearchService>()
				.As<IEntitySearchService>()
				.SingleInstance();

			// Services for System Monitoring
			builder.RegisterType<ProcessRunner>()
				.As<IProcessRunner>()
				.SingleInstance();

			builder.RegisterType<SystemMonitoringService>()
				.As<ISystemMonitoringService>()
				.SingleInstance();

			builder.RegisterType<SearchIndexMonitoringService>()
				.As<ISearchIndexMonitoringService>()
				.SingleInstance();
		}

		private static void InstallCache(ContainerBuilder builder)
		{
			// The ICacheService alias names the closed ICache<string, AuthenticationTicket>, so
			// this registers one shared string-keyed ticket cache for every consumer of that
			// interface.
			builder.RegisterType<Cache<string, AuthenticationTicket>>()
				.As<ICacheService>()
				.SingleInstance();
		}
	}
}
