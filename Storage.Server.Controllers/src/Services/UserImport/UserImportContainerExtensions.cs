using Autofac;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Services.UserImport;

/// <summary>
/// Регистрация зависимостей для импорта пользователей из CSV-файла.
/// </summary>
public static class UserImportContainerExtensions
{
    /// <summary>
    /// Регистрирует API-сервис импорта, парсер CSV и in-memory-хранилище сессий.
    /// </summary>
    /// <param name="builder">Контейнер зависимостей.</param>
    public static void RegisterUserImport(this ContainerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Registered as a single instance so every request sees the same session dictionary; a
        // per-request instance would lose preview sessions between preview and confirm.
        builder.RegisterType<InMemoryUserImportSessionStorage>()
            .As<IUserImportSessionStorage>()
            .SingleInstance();

        builder.RegisterType<UserImportCsvParser>()
            .As<IUserImportCsvParser>()
            .SingleInstance();

        // Not a single instance, so it gets a fresh instance per resolve.
        builder.RegisterType<UserImportApiService>()
            .As<IUserImportApiService>();
    }
}
