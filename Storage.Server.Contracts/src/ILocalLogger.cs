/*
 * Declares checks for whether five log levels are enabled. It also declares write methods for
 * debug, info, warn and error, where error can optionally take an exception.
 */
using System;

namespace Storage.Server.Contracts;

public interface ILocalLogger
{
    bool IsErrorEnabled { get; }
    bool IsDebugEnabled { get; }
    bool IsFatalEnabled { get; }
    bool IsInfoEnabled { get; }
    bool IsWarnEnabled { get; }

    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(string message, Exception ex);
}
