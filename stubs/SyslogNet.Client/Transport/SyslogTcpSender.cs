// Stand-in for the outside library SyslogNet.Client (not served by any package registry): sends syslog messages
// over one TCP connection to the host and port given, framed by octet count or by a trailer byte.

using System.IO;
using System.Net.Sockets;
using System.Text;
using SyslogNet.Client.Serialization;

namespace SyslogNet.Client.Transport;

/// <summary>TCP syslog sender; the framing is chosen by messageTransfer and trailer.</summary>
public class SyslogTcpSender : ISyslogMessageSender
{
    private readonly string _hostname;
    private readonly int _port;
    private TcpClient _tcpClient;
    private Stream _transportStream;

    /// <summary>Framing of the messages on the stream.</summary>
    public MessageTransfer messageTransfer;

    /// <summary>Byte written after each message when the framing is NonTransparentFraming.</summary>
    public byte trailer;

    public SyslogTcpSender(string hostname, int port)
    {
        _hostname = hostname;
        _port = port;
        messageTransfer = MessageTransfer.OctetCounting;
        trailer = 0x0A;
        Connect();
    }

    private void Connect()
    {
        _tcpClient = new TcpClient(_hostname, _port);
        _transportStream = _tcpClient.GetStream();
    }

    public void Send(SyslogMessage message, ISyslogMessageSerializer serializer)
    {
        if (_tcpClient == null || !_tcpClient.Connected)
        {
            _tcpClient?.Dispose();
            Connect();
        }

        using var buffer = new MemoryStream();
        serializer.Serialize(message, buffer);
        var payload = buffer.ToArray();

        if (messageTransfer == MessageTransfer.OctetCounting)
        {
            var prefix = Encoding.ASCII.GetBytes(payload.Length + " ");
            _transportStream.Write(prefix, 0, prefix.Length);
            _transportStream.Write(payload, 0, payload.Length);
        }
        else
        {
            _transportStream.Write(payload, 0, payload.Length);
            _transportStream.WriteByte(trailer);
        }

        _transportStream.Flush();
    }

    public void Dispose()
    {
        _transportStream?.Dispose();
        _tcpClient?.Dispose();
    }
}
