using System.Reflection;
using Autofac.Extensions.DependencyInjection;
using Storage.HostBase;
using Storage.Server.Controllers.Common;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());

var appConfig = builder.Configuration.GetSection(nameof(AppConfig)).Get<AppConfig>() ?? new AppConfig();
builder.Services.AddSingleton(appConfig);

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
