// Stand-in for the outside antivirus/DLP scanner (an ICAP server; none can be had here): a plain ICAP server on
// 127.0.0.1 that 004's FileDlpProcessingExecutor reaches through the Host/Port of a DLP profile. It answers
// OPTIONS, REQMOD and RESPMOD (RFC 3507) on any service name, blocks content that holds the EICAR antivirus test
// string and passes everything else (see IcapSession). Port: first argument, else ICAP_PORT, else 1344.

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using IcapScanner;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture)
    : int.TryParse(Environment.GetEnvironmentVariable("ICAP_PORT"), out var fromEnvironment) ? fromEnvironment : 1344;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ICAP scanner stand-in listening on icap://127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => IcapSession.Serve(client));
}
