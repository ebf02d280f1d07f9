using System;
using Storage.Server.Contracts.ServerSettings;
using SyslogNet.Client.Transport;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
///     Создает отправителя syslog-сообщений SIEM.
/// </summary>
public static class SyslogSenderFactory
{
    /// <summary>
    ///     Создает отправителя syslog-сообщений для указанного транспорта.
    /// </summary>
    /// <param name="host">Адрес SIEM-сервиса.</param>
    /// <param name="port">TCP- или UDP-порт SIEM-сервиса.</param>
    /// <param name="transport">Транспорт доставки.</param>
    /// <returns>
    ///     Настроенный отправитель syslog-сообщений.
    /// </returns>
    public static ISyslogMessageSender Create(string host, int port, SiemTransport transport)
    {
        // The TCP sender frames each message with a trailing LF (0x0A) instead of an octet-count
        // prefix. UDP sends one message per datagram.
        return transport switch
        {
            SiemTransport.Tcp => new SyslogTcpSender(host, port)
            {
                messageTransfer = MessageTransfer.NonTransparentFraming,
                trailer = 0x0A
            },
            SiemTransport.Udp => new SyslogUdpSender(host, port),
            _ => throw new ArgumentOutOfRangeException(nameof(transport), transport, null)
        };
    }
}
