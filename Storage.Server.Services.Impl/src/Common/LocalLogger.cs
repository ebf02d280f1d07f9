/*
 * Adapts the ILocalLogger contract to Microsoft.Extensions.Logging. The Is...Enabled flags ask the
 * injected logger about the matching level, with Fatal mapped to Critical, and each message is
 * written through a fixed "{Message}" template.
 */
using System;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;

namespace Storage.Server.Services.Impl.Common;

/// <summary>
/// ILocalLogger of the handlers of another version (009 Handlers/Old), handed on to the program's logging.
/// </summary>
public sealed class LocalLogger(ILogger<LocalLogger> logger) : ILocalLogger
{
    public bool IsErrorEnabled => logger.IsEnabled(LogLevel.Error);
    public bool IsDebugEnabled => logger.IsEnabled(LogLevel.Debug);
    public bool IsFatalEnabled => logger.IsEnabled(LogLevel.Critical);
    public bool IsInfoEnabled => logger.IsEnabled(LogLevel.Information);
    public bool IsWarnEnabled => logger.IsEnabled(LogLevel.Warning);

    /// <summary>
    /// The text goes in as a template argument, so braces inside it are never read as placeholders.
    /// </summary>
    public void Debug(string message) => logger.LogDebug("{Message}", message);
    public void Info(string message) => logger.LogInformation("{Message}", message);
    public void Warn(string message) => logger.LogWarning("{Message}", message);
    public void Error(string message) => logger.LogError("{Message}", message);
    public void Error(string message, Exception ex) => logger.LogError(ex, "{Message}", message);
}
