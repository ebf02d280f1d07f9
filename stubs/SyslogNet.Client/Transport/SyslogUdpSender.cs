// Stand-in for the outside library SyslogNet.Client (not served by any package registry): sends each syslog
// message as one UDP datagram to the host and port given (taken from the settings by the caller).

using System.IO;
using System.Net.Sockets;
using SyslogNet.Client.Serialization;

namespace SyslogNet.Client.Transport;

/// <summary>UDP syslog sender: one message per datagram.</summary>
public class SyslogUdpSender : ISyslogMessageSender
{
    private readonly UdpClient _udpClient;

    public SyslogUdpSender(string hostname, int port)
    {
        _udpClient = new UdpClient(hostname, port);
    }

    public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
    {
        using var stream = new MemoryStream();
        serializer.Serialize(message, stream);
        var datagram = stream.ToArray();
        _udpClient.Send(datagram, datagram.Length);
    }

    public void Dispose()
    {
        _udpClient.Dispose();
    }
}
