using Autofac;
using Bsa.Msa.Autofac;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Services.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Server.Processing.Commands;
using Xunit;

namespace Storage.Server.Tests.Processing;

/// <summary>A command of part 009 run by the scheduler with its entry of the "services" configuration.</summary>
public class CommandSchedulerTests
{
    [Fact]
    public void DeleteOldQueryCommandDeletesTheConfiguredQueuesAndFailsWithoutTheSetting()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["services:0:name"] = "Processing",
            ["services:0:commands:0:type"] = "DeleteOldQueryCommand",
            ["services:0:commands:0:interval"] = "1.00:00:00",
            ["services:0:commands:0:attributes:queuesToDelete"] = "old.first, ,old.second",
        }).Build();
        var builder = new ContainerBuilder();
        // The configuration is not registered: the bus installer would hand it to the whole process (MsaConfiguration), whose
        // settings the hosts of test classes running beside this one read.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        AutofacContainerInstaller.InstallServices(builder);
        using var container = builder.Build();
        var bus = container.Resolve<ISingleRmqBus>();
        foreach (var queue in new[] { "old.first", "old.second", "kept" })
        {
            bus.Send(queue, new CommandProbe { Queue = queue }, delete: false);
        }

        var scheduler = container.Resolve<CommandScheduler>();
        var settings = new ServicesSettings(configuration).GetCommands().Single(x => x.IsFor(typeof(DeleteOldQueryCommand)));

        Assert.True(scheduler.Run(typeof(DeleteOldQueryCommand), settings));
        Assert.Empty(bus.GetMessageExchange<CommandProbe>("old.first"));
        Assert.Empty(bus.GetMessageExchange<CommandProbe>("old.second"));
        Assert.Equal("kept", Assert.Single(bus.GetMessageExchange<CommandProbe>("kept")).Queue);

        // Without "queuesToDelete" the run fails instead of doing nothing.
        Assert.False(scheduler.Run(typeof(DeleteOldQueryCommand), new CommandSettings(typeof(DeleteOldQueryCommand).FullName)));
    }

    /// <summary>
    /// BackFileStorageCommand run by the scheduler copies the file store into today's dated folder under the backup
    /// directory and removes the older dated copy there, while a folder of the backup directory whose own name has no
    /// dash stays.
    /// </summary>
    [Fact]
    public void BackFileStorageCommandReplacesTheDatedCopyAndKeepsOtherFolders()
    {
        var source = Directory.CreateTempSubdirectory("file-store-").FullName;
        var backup = Directory.CreateTempSubdirectory("file-backup-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            Directory.CreateDirectory(Path.Combine(backup, "2020-01-01"));
            Directory.CreateDirectory(Path.Combine(backup, "keep"));
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["services:0:name"] = "Processing",
                ["services:0:commands:0:type"] = "BackFileStorageCommand",
                ["services:0:commands:0:interval"] = "1.00:00:00",
                ["services:0:commands:0:attributes:directory"] = source,
                ["services:0:commands:0:attributes:toDirectory"] = backup,
            }).Build();
            var builder = new ContainerBuilder();
            builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
            AutofacContainerInstaller.InstallServices(builder);
            using var container = builder.Build();
            var settings = new ServicesSettings(configuration).GetCommands().Single(x => x.IsFor(typeof(BackFileStorageCommand)));

            Assert.True(container.Resolve<CommandScheduler>().Run(typeof(BackFileStorageCommand), settings));
            Assert.Equal("first", File.ReadAllText(Path.Combine(backup, DateTime.UtcNow.ToString("yyyy-MM-dd"), "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(backup, "2020-01-01")));
            Assert.True(Directory.Exists(Path.Combine(backup, "keep")));
        }
        finally
        {
            Directory.Delete(source, true);
            Directory.Delete(backup, true);
        }
    }

    public sealed class CommandProbe
    {
        public string Queue { get; set; }
    }
}
