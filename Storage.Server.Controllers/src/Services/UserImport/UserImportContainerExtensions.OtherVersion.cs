/*
 * Wires the user import services into an Autofac container: session storage and the CSV parser are
 * shared single instances, while the API service uses Autofac's default per-dependency lifetime.
 */
using Autofac;

namespace Storage.Server.Controllers.Services.UserImport;

public static class UserImportContainerExtensions
{
    public static void RegisterUserImport(this ContainerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.RegisterType<InMemoryUserImportSessionStorage>()
            .As<IUserImportSessionStorage>()
            .SingleInstance();

        builder.RegisterType<UserImportCsvParser>()
            .As<IUserImportCsvParser>()
            .SingleInstance();

        builder.RegisterType<UserImportApiService>()
            .As<IUserImportApiService>();
    }
}
