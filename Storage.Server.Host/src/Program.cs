using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Bsa.Msa.Autofac;
using Bsa.Msa.Common.Services.MessageHandling;
using FileStorage.Core;
using Microsoft.AspNetCore.Authentication;
using Storage.HostBase;
using Storage.Server.ChatServer;
using Storage.Server.ChatServer.Services;
using Storage.Server.ChatServer.Web;
using Storage.Server.Contracts.Locks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Controllers.Services.UserImport;
using Storage.Server.Host;
using Storage.Server.Services;
using Storage.Server.Services.Impl.Federation;
using Storage.Server.Services.Impl.Locks;
using Storage.Server.Services.UserActions;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());

var appConfig = builder.Configuration.GetSection(nameof(AppConfig)).Get<AppConfig>() ?? new AppConfig();
builder.Services.AddSingleton(appConfig);

// The OAuth 2.0 / OIDC signing pair in the OAuth20:CertPath/KeyPath folder (made on the first start).
OAuthSigningCertificate.Ensure(builder.Configuration);

// The _Auth cookie is AES-GCM over the token record, keyed from this secret.
TokenResponseExtension.CookieSecret = builder.Configuration["AppConfig:CookieSecret"];

var controllersAssembly = Assembly.Load("Storage.Server.Controllers");
var dialogsOptions = builder.Configuration.GetSection("DialogsService").Get<R7.Dialogs.Service.Models.DialogsServiceOptions>()
                     ?? new R7.Dialogs.Service.Models.DialogsServiceOptions();

builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    // 002's installers. RepositoryLoad registers the SQL Server repositories of 011 (mssql) or the PostgreSQL ones of
    // 005 (postgre), by IsMs.
    RepositoryLoad.IsMs = appConfig.DbType == DbType.mssql;

    // The bus (in-process stand-in of Bsa.Msa), RepositoryLoad.RegisterRepository (repositories, settings, the
    // payment, licence and e-mail services, the chat repositories) and the services, sign-in by EsiaType included.
    container.InstallServicesCommon(appConfig.EsiaType);
    container.RegisterServiceApi(appConfig.EsiaType);

    // The file storage folder (FileStorage:RootDirectory) of the program's configuration.
    container.Register(c => new FileStorageSettings(c.Resolve<IConfiguration>())).AsSelf().SingleInstance();
    // The storages made without settings (FileLocalStorageFactory, PersistFileStorageService) read the same configuration.
    FileStorageSettings.Configure(builder.Configuration);

    // This process is the processing process that the process registry and the locks report.
    container.RegisterInstance(new ProcessInfoParams(ProcessType.Processing)).SingleInstance();

    // The hosted services of 002, each when the service it runs is in the container.
    container.RegisterType<ProcessRegistryServiceHost>().As<IHostedService>().SingleInstance()
        .OnlyIf(r => r.IsRegistered(new TypedService(typeof(ProcessRegistryService))));
    container.RegisterType<UserActionServiceHost>().As<IHostedService>().SingleInstance()
        .OnlyIf(r => r.IsRegistered(new TypedService(typeof(IUserActionService))));
    // The e-mail task executor (inbox fetch, folder sync, sending), which must be started before requests reach it.
    container.RegisterType<EmailTasksServiceHost>().As<IHostedService>().SingleInstance()
        .OnlyIf(r => r.IsRegistered(new TypedService(typeof(Storage.Server.Services.Emails.IEmailTasksService))));
    // The send-time queue of the e-mail outbox (delayed and scheduled sends), which no installer registers; its
    // worker thread starts with the first use (the plan-send handler).
    container.RegisterType<Storage.Server.Services.Impl.Emails.EmailTimeSentService>()
        .As<Storage.Server.Services.Emails.IEmailTimeSentService>().SingleInstance()
        .IfNotRegistered(typeof(Storage.Server.Services.Emails.IEmailTimeSentService));
    // The worker that hands the post-upload messages of DocumentService (size recalculation, indexing, metrics),
    // queued in IRabbitMqPublishQueueService, on to the bus.
    container.RegisterType<Storage.Server.Services.Impl.Rabbits.RabbitMqPublishQueueWorker>().As<IHostedService>().SingleInstance();
    // Federation replication (pull from the partner servers), which no installer registers: one instance for the
    // hosted loop and the 009 sync handler.
    container.RegisterType<FederationReplicationService>().AsSelf().SingleInstance();
    container.RegisterType<FederationReplicationServiceHost>().As<IHostedService>().SingleInstance();

    // The bus handlers of 009 and of the chat server (008), resolved per message.
    container.RegisterAssemblyTypes(Assembly.Load("Storage.Server.Processing"), typeof(TcpChatServer).Assembly)
        .Where(t => t != typeof(Storage.Server.Processing.Handlers.IndexingContactMessageHandler))
        .AsClosedTypesOf(typeof(IMessageHandler<>))
        .InstancePerDependency();
    // The contact indexing handler indexes small batches on a thread of its own that its Dispose stops: one instance.
    container.RegisterType<Storage.Server.Processing.Handlers.IndexingContactMessageHandler>()
        .As<IMessageHandler<Storage.Server.Contracts.Messages.IndexingContactMessage>>().SingleInstance();

    // The 006 web layer: its services, the partial upload store, the permission resolvers.
    container.RegisterAssemblyTypes(controllersAssembly)
        .Where(t => t.Namespace != null && t.Namespace.StartsWith("Storage.Server.Controllers.Services", StringComparison.Ordinal)
                    && t.Name.EndsWith("Service", StringComparison.Ordinal) && t != typeof(LocalAuthenticationServiceProxy)
                    && t != typeof(DocumentPartialUploadService))
        .AsImplementedInterfaces().AsSelf().InstancePerLifetimeScope();
    container.RegisterType<DocumentPartialUploadService>().AsSelf().As<IDocumentPartialUploadService>().SingleInstance();
    // The WebDAV store of the WebDAV service (its name ends in Repository, so the scan above leaves it out).
    container.RegisterType<WebDavRepository>().As<IWebDavRepository>().InstancePerLifetimeScope();
    container.RegisterUserImport();
    // The OIDC controller's sign-in proxy, under its own interface only (it wraps the ILocalAuthenticationService it
    // also implements).
    container.RegisterType<LocalAuthenticationServiceProxy>().As<ILocalAuthenticationServiceProxy>().InstancePerLifetimeScope();
    // The chat key manager of the chat encryption controller, which no installer registers.
    container.RegisterType<Storage.Server.Services.Chats.Impl.ChatEncryptionManager>()
        .As<Storage.Server.Services.Chats.IChatEncryptionManager>().SingleInstance();
    container.RegisterAssemblyTypes(controllersAssembly)
        .Where(t => typeof(IResolvedPermissionResolver).IsAssignableFrom(t) && !t.IsAbstract)
        .AsSelf();
    container.RegisterType<Storage.Server.Services.Impl.Cache<string, Storage.Server.Controllers.Models.Settings.DeviceSettingsResponse>>()
        .As<ICache<string, Storage.Server.Controllers.Models.Settings.DeviceSettingsResponse>>()
        .SingleInstance();

    // The write side of the CardDAV server (PUT/DELETE of cards), over the address book service.
    container.RegisterType<AddressBookCardWriter>().As<DevGroup.CardDav.IAddressBookCardWriter>().InstancePerLifetimeScope();

    // The dialogs service (stand-in stubs/R7.Dialogs.Service, in process) behind the Dialog* controllers.
    container.RegisterInstance(dialogsOptions).SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.DialogsStore>().SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.ChatService>().As<R7.Dialogs.Service.Services.IChatService>().SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.MessageService>().As<R7.Dialogs.Service.Services.IMessageService>().SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.CallService>().As<R7.Dialogs.Service.Services.ICallService>()
        .As<R7.Dialogs.Service.Services.ICallExtrasService>().SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.LinkPreviewService>().As<R7.Dialogs.Service.Services.ILinkPreviewService>().SingleInstance();
    container.RegisterType<R7.Dialogs.Service.Services.WebhookService>().As<R7.Dialogs.Service.Services.IWebhookService>().SingleInstance();

    // The chat server (008): TCP listener on ChatServer:Port and the WebSocket side.
    container.RegisterType<ChatServerSettings>().As<IChatServerSettings>().SingleInstance()
        .UsingConstructor(typeof(IConfiguration));
    container.RegisterType<TcpClientRegistry>().As<ITcpClientRegistry>().SingleInstance();
    container.RegisterType<MessageProcessingService>().As<IMessageProcessingService>().SingleInstance();
    container.RegisterType<TcpChatServer>().AsSelf().SingleInstance();
    container.RegisterType<WsClientRegistry>().As<IWsClientRegistry>().SingleInstance();
    container.RegisterType<WsMessageProcessingService>().As<IWsMessageProcessingService>().SingleInstance();
    // The document sync of the WebSocket side: one list of open documents for every connection.
    container.RegisterType<DocumentSyncService>().As<IDocumentSyncService>().SingleInstance();
});

// Sign-in: the 006 handler on the "BasicAuthentication" scheme.
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
#pragma warning disable CS0618 // the 006 handler's constructor takes ISystemClock
builder.Services.AddSingleton<ISystemClock, SystemClock>();
#pragma warning restore CS0618
builder.Services.AddAuthentication(o =>
    {
        o.DefaultScheme = "BasicAuthentication";
        o.DefaultAuthenticateScheme = "BasicAuthentication";
        o.DefaultChallengeScheme = "BasicAuthentication";
    })
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);
// Sign-in runs on every request. While a service that the 006 handler needs is out of the build, the handler cannot
// be built (checked once the container is built, below): then no scheme is the default, so that anonymous routes
// still answer.
string? signInProblem = null;
builder.Services.AddOptions<AuthenticationOptions>().PostConfigure(options =>
{
    if (signInProblem != null)
    {
        options.DefaultScheme = null;
        options.DefaultAuthenticateScheme = null;
        options.DefaultChallengeScheme = null;
    }
});
builder.Services.AddAuthorization();

builder.Services.AddControllers(o =>
    {
        // Directory.Build.props turns nullable annotations on: without this, MVC would take every non-nullable
        // string/list property of the request models as [Required] and refuse requests that omit them.
        o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        o.Filters.Add<CrossSiteRequestFilter>();
        o.Filters.Add<PermissionAuthorizationFilter>();
        o.Filters.Add<ResolvedPermissionAuthorizationFilter>();
        o.Filters.Add<MaskedResponseFieldsFilter>();
        o.Filters.Add<MyDocumentsRootResultFilter>();
    })
    .AddApplicationPart(controllersAssembly)
    .AddNewtonsoftJson(o => o.SerializerSettings.Converters.Add(new TelegramUpdateJsonConverter()));

var app = builder.Build();

signInProblem = SignInProblem(app.Services);
if (signInProblem != null)
{
    // With one scheme, ASP.NET Core would otherwise take it as the default all the same.
    AppContext.SetSwitch("Microsoft.AspNetCore.Authentication.SuppressAutoDefaultScheme", true);
    app.Logger.LogError("Sign-in is off: the authentication handler cannot be built: {Problem}", signInProblem);
}

app.UseMiddleware<ErrorHandlingMiddleware>();
// The chat's WebSocket side (008) is branched off before the request log: that log holds each response body in memory
// until the request ends (for a socket, until it closes), so the 101 answer flushed through Response.Body would wait too.
app.UseWebSockets();
app.Map(new PathString("/ws"), chat => chat.Run(ChatWebSocketEndpoint.HandleAsync));
app.UseMiddleware<RequestLoggingMiddleware>();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<FederationProxyMiddleware>();
app.UseMiddleware<ProhibitingPolicyVisibilityMiddleware>();
app.MapControllers();

// The TCP chat server blocks in Start(): it runs on a thread of its own from the start and stops with the host.
// A chat server that cannot start (port taken, a service missing) is logged and leaves the web side running.
var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
var chatLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<TcpChatServer>();
TcpChatServer? chatServer = null;
lifetime.ApplicationStarted.Register(() => new Thread(() =>
{
    try
    {
        chatServer = app.Services.GetRequiredService<TcpChatServer>();
        chatServer.Start();
    }
    catch (Exception exception)
    {
        chatLogger.LogError(exception, "The TCP chat server did not start: {Message}", exception.Message);
    }
}) { IsBackground = true, Name = "TcpChatServer" }.Start());
lifetime.ApplicationStopping.Register(() =>
{
    chatServer?.Stop();
    chatServer?.Dispose();
});

app.Run();

/// <summary>The program's entry class, named so that tests can start the host the way it starts.</summary>
public partial class Program
{
    /// <summary>Why the sign-in service of the authentication handler cannot be built, or null when it can.</summary>
    private static string? SignInProblem(IServiceProvider services)
    {
        try
        {
            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ILocalAuthentificationService>();
            return null;
        }
        catch (Exception exception)
        {
            return exception.GetBaseException().Message;
        }
    }
}
