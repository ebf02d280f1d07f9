/*
 * Registers the storage host's repositories and services in an Autofac ContainerBuilder using
 * RepositoryLoadPostgre only, whatever IsMs holds. RegisterRepository, the public entry point,
 * adds the CsSettings and CommunityServer repositories, sets the Npgsql timestamp switch and
 * registers the Postgre repository set. It then calls ChatServiceRepository for settings, the
 * payment and e-mail singletons and the chat repositories.
 */
#region

using Autofac;
using Payments.Services;
using Service.Registry;
using Storage.Server.Common;
using Storage.Server.Contracts.Payments;
using Storage.Server.Dal;
using Storage.Server.Dal.Export.CommunityServer;
using Storage.Server.Dal.Import;
using Storage.Server.Services.Impl.Payments;

#endregion

namespace Storage.HostBase;

public static class RepositoryLoad
{
    public static bool IsLocalFs;
    public static bool IsS3;
    public static bool IsMs;


    private static void ChatServiceRepository(this ContainerBuilder builder)
    {
        SettingsLoad(builder);
        
        InstallServices(builder);
        
        RepositoryLoadPostgre.ChatServiceRepositoryPs(builder);
    }

    private static void InstallServices(ContainerBuilder builder)
    {
        builder.RegisterType<PaymentService>().As<IPaymentService>().SingleInstance();
        builder.RegisterType<EshopPaymentServiceProxy>().As<IPaymentServiceProxy>().SingleInstance();
        builder.RegisterType<R7CommonServiceSettings>().As<IR7CommonServiceSettings>().SingleInstance();
        builder.RegisterType<R7CommonService>().As<IR7CommonService>().SingleInstance();
        builder.RegisterType<EmailSenderService>().As<IEmailSenderService>().SingleInstance();
    }

    private static void SettingsLoad(this ContainerBuilder builder)
    {
        RepositoryLoadPostgre.SettingsLoadPs(builder);
    }

    public static void RegisterRepository(this ContainerBuilder builder)
    {
        builder.RegisterType<CsSettingsRepository>().As<ICsSettingsRepository>().SingleInstance();
        builder.RegisterType<CommunityServerRepository>().As<ICommunityServerRepository>().SingleInstance();

        // Set during registration, before any repository can be resolved and reach Npgsql, because
        // Npgsql reads the switch when it first initializes; as an AppContext switch it affects
        // the whole process.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        
        RepositoryLoadPostgre.RegisterRepositoryPs(builder);

        // Called last, so its settings, service and chat registrations follow the repository ones
        // and become Autofac's defaults for any interface registered in both.
        ChatServiceRepository(builder);
    }
}
