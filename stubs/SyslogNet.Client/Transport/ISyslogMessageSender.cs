// Stand-in for the outside library SyslogNet.Client (not served by any package registry): the contract of a
// syslog sender and the TCP framing choices.

using System;
using SyslogNet.Client.Serialization;

namespace SyslogNet.Client.Transport;

/// <summary>Sends serialized syslog messages to a syslog host.</summary>
public interface ISyslogMessageSender : IDisposable
{
    void Send(SyslogMessage message, ISyslogMessageSerializer serializer);
}

/// <summary>How messages are delimited on a TCP stream (RFC 6587).</summary>
public enum MessageTransfer
{
    /// <summary>Each message is prefixed with its length in octets and a space.</summary>
    OctetCounting = 0,

    /// <summary>Each message is followed by a trailer byte.</summary>
    NonTransparentFraming = 1
}
