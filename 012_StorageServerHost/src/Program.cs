using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Bsa.Msa.Autofac;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.HostBase;
using Storage.Server.Controllers.Common;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());

var appConfig = builder.Configuration.GetSection(nameof(AppConfig)).Get<AppConfig>() ?? new AppConfig();
builder.Services.AddSingleton(appConfig);

builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    // The bus, and the 009 handlers it subscribes at start.
    AutofacContainerInstaller.InstallServices(container);
    container.RegisterAssemblyTypes(Assembly.Load("Storage.Server.Processing"))
        .AsClosedTypesOf(typeof(IMessageHandler<>))
        .InstancePerDependency();
});

builder.Services.AddControllers()
    .AddApplicationPart(Assembly.Load("Storage.Server.Controllers"));

var app = builder.Build();

app.UseMiddleware<ErrorHandlingMiddleware>();
app.UseMiddleware<RequestLoggingMiddleware>();

app.MapControllers();

app.Run();

/// <summary>The program's entry class, named so that tests can start the host the way it starts.</summary>
public partial class Program
{
}
