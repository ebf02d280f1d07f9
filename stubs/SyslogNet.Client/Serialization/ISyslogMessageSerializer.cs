// Stand-in for the outside library SyslogNet.Client (not served by any package registry): the contract of a
// syslog message serializer (the project brings its own RFC 3164 serializer).

using System.IO;

namespace SyslogNet.Client.Serialization;

/// <summary>Writes a syslog message to a stream in a wire format.</summary>
public interface ISyslogMessageSerializer
{
    void Serialize(SyslogMessage message, Stream stream);
}
