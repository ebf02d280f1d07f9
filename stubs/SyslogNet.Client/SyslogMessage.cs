// Stand-in for the outside library SyslogNet.Client (not served by any package registry): the syslog message,
// its facility and severity, as the SIEM export of the project reads them.

using System;

namespace SyslogNet.Client;

/// <summary>Syslog facility; the value is the facility code that goes into the PRI part (facility × 8 + severity).</summary>
public enum Facility
{
    LocalUse0 = 16
}

/// <summary>Syslog severity (RFC 5424 codes 0 to 7).</summary>
public enum Severity
{
    Emergency = 0,
    Alert = 1,
    Critical = 2,
    Error = 3,
    Warning = 4,
    Notice = 5,
    Informational = 6,
    Debug = 7
}

/// <summary>One syslog message; a serializer turns it into bytes for a sender.</summary>
public class SyslogMessage
{
    public SyslogMessage(
        DateTimeOffset? dateTimeOffset,
        Facility facility,
        Severity severity,
        string hostName,
        string appName,
        string message)
    {
        DateTimeOffset = dateTimeOffset;
        Facility = facility;
        Severity = severity;
        HostName = hostName;
        AppName = appName;
        Message = message;
    }

    public DateTimeOffset? DateTimeOffset { get; }

    public Facility Facility { get; }

    public Severity Severity { get; }

    public string HostName { get; }

    public string AppName { get; }

    public string Message { get; }
}
