using Autofac;
using Bsa.Msa.Autofac;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl;
using Storage.Dal.Postgre.Impl.Files;
using Storage.Dal.Postgre.Impl.Recalc;
using Storage.Dal.Postgre.Impl.UserQuotas;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Recalc;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Processing.Handlers;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Processing;

/// <summary>
/// The size recalculation of part 009 on the in-process bus, with the handlers registered the host's way
/// (every IMessageHandler of the Processing assembly) over the PostgreSQL repositories.
/// </summary>
public class RecalcBusTests
{
    private static IContainer BuildContainer()
    {
        var builder = new ContainerBuilder();
        // No IConfiguration of its own: the bus installer would hand it to the whole process (MsaConfiguration), whose
        // settings the hosts of test classes running beside this one read.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterInstance(Database.Provider).As<IConnectionProvider>();
        builder.RegisterType<DocumentDirectoryRepository>().As<IDocumentDirectoryRepository>();
        builder.RegisterType<RecalcRequestRepository>().As<IRecalcRequestRepository>();
        builder.RegisterType<UserQuotasRepository>().As<IUserQuotasRepository>();

        // As Storage.Server.Host/src/Program.cs does.
        AutofacContainerInstaller.InstallServices(builder);
        builder.RegisterAssemblyTypes(typeof(RecalcDirectorySizeMessageHandler).Assembly)
            .AsClosedTypesOf(typeof(IMessageHandler<>))
            .InstancePerDependency();
        return builder.Build();
    }

    private static (long parentId, long childId, int customerId) CreateTree(System.Data.IDbConnection connection)
    {
        var customerId = Random.Shared.Next(1_000_000_000, int.MaxValue);
        var parentId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""DocumentDirectories"" (""Name"", ""Size"", ""CustomerId"") VALUES ('parent', 0, :customerId) RETURNING ""Id""",
            new { customerId });
        var childId = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""DocumentDirectories"" (""Name"", ""ParentId"", ""Size"", ""CustomerId"") VALUES ('child', :parentId, 0, :customerId) RETURNING ""Id""",
            new { parentId, customerId });
        // 8 KiB in bytes: directory sizes are kept in KiB.
        connection.Execute(@"INSERT INTO public.""Documents"" (""DirectoryId"", ""Name"", ""Size"") VALUES (:childId, 'a.txt', 8192)", new { childId });
        return (parentId, childId, customerId);
    }

    private static long SizeOf(System.Data.IDbConnection connection, long id) =>
        connection.ExecuteScalar<long>(@"SELECT ""Size"" FROM public.""DocumentDirectories"" WHERE ""Id"" = :id", new { id });

    [Fact]
    public async Task PublishedDirectoryRecalcClimbsToTheParentThenRecalculatesTheCustomerMetrics()
    {
        using var container = BuildContainer();
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var (parentId, childId, customerId) = CreateTree(connection);

        // Published as RecalcDocumentSizeMessageHandler publishes it after a document's size changed.
        container.Resolve<ISingleRmqBus>().Publish(new RecalcDirectorySizeMessage { DirectoryId = childId });
        Assert.True(await container.Resolve<BusManager>().WaitForIdleAsync(TimeSpan.FromSeconds(30)));

        Assert.Equal(8, SizeOf(connection, childId));
        Assert.Equal(8, SizeOf(connection, parentId));
        var metrics = connection.QuerySingle<(long documents, long used)>(
            @"SELECT ""DocumentsCount"", ""UsedMemory"" FROM public.""CustomerMetrics"" WHERE ""CustomerId"" = :customerId", new { customerId });
        Assert.Equal((1L, 8L), metrics);
        // Each handler completed its request, so the next change may ask again at once.
        Assert.Equal(0, connection.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM public.""RecalcRequests"" WHERE (""EntityType"" = 1 AND ""EntityId"" IN (:parentId, :childId)) OR (""EntityType"" = 2 AND ""EntityId"" = :customerId)",
            new { parentId, childId, customerId }));
    }

    [Fact]
    public async Task AFreshPendingRequestForTheParentStopsTheClimbAndAStaleOneDoesNot()
    {
        using var container = BuildContainer();
        var bus = container.Resolve<ISingleRmqBus>();
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);

        // A request made a minute ago is still pending: no second message goes out for the parent.
        var (freshParent, freshChild, _) = CreateTree(connection);
        connection.Execute(@"INSERT INTO public.""RecalcRequests"" (""EntityType"", ""EntityId"", ""RequestedAt"") VALUES (1, :freshParent, timezone('utc', now()) - interval '1 minute')",
            new { freshParent });
        // One older than ten minutes counts as lost: the parent is asked for again.
        var (staleParent, staleChild, _) = CreateTree(connection);
        connection.Execute(@"INSERT INTO public.""RecalcRequests"" (""EntityType"", ""EntityId"", ""RequestedAt"") VALUES (1, :staleParent, timezone('utc', now()) - interval '11 minutes')",
            new { staleParent });

        bus.Publish(new RecalcDirectorySizeMessage { DirectoryId = freshChild });
        bus.Publish(new RecalcDirectorySizeMessage { DirectoryId = staleChild });
        Assert.True(await container.Resolve<BusManager>().WaitForIdleAsync(TimeSpan.FromSeconds(30)));

        Assert.Equal(8, SizeOf(connection, freshChild));
        Assert.Equal(0, SizeOf(connection, freshParent));
        Assert.Equal(8, SizeOf(connection, staleChild));
        Assert.Equal(8, SizeOf(connection, staleParent));
    }
}
