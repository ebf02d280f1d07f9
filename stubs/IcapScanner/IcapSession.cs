// Stand-in for the outside antivirus/DLP scanner (an ICAP server; none can be had here): one client connection.
// RFC 3507 subset: OPTIONS, REQMOD, RESPMOD, the encapsulated HTTP headers followed by a chunked body, several
// requests per connection. An encapsulated body holding the EICAR test string is blocked: ICAP 200 with
// X-Infection-Found and an HTTP 403 page in place of the message. Other content is clean: 204 No Content when the
// client allows 204 (FileDlpProcessingExecutor always does), else 200 with the message sent back unchanged.

using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace IcapScanner;

public static class IcapSession
{
    /// <summary> The standard EICAR antivirus test string. </summary>
    private static readonly byte[] Eicar =
        Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    private const string IsTag = "\"storage-stand-in-1\"";

    public static void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                var input = new BufferedStream(network);
                while (Handle(input, network))
                {
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"connection dropped: {exception.Message}");
            }
        }
    }

    /// <summary> Answers one request; false when the connection is to be closed. </summary>
    private static bool Handle(Stream input, Stream output)
    {
        var requestLine = ReadLine(input);
        if (requestLine == null)
        {
            return false;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var line = ReadLine(input); !string.IsNullOrEmpty(line); line = ReadLine(input))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !parts[2].StartsWith("ICAP/", StringComparison.OrdinalIgnoreCase)
                              || !Uri.TryCreate(parts[1], UriKind.Absolute, out var uri))
        {
            Write(output, "400 Bad Request", null, null, null);
            return false;
        }

        var method = parts[0].ToUpperInvariant();
        var keepAlive = !(headers.TryGetValue("Connection", out var connection)
                          && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
        if (method == "OPTIONS")
        {
            // One stand-in service under every name, for both methods.
            Write(output, "200 OK", "Methods: REQMOD, RESPMOD\r\nService: Storage ICAP scanner stand-in\r\nAllow: 204\r\n"
                                    + "Options-TTL: 3600\r\n", null, null);
            Console.WriteLine($"OPTIONS {uri.AbsolutePath} -> 200");
            return keepAlive;
        }

        if (method is not ("REQMOD" or "RESPMOD"))
        {
            Write(output, "405 Method Not Allowed", null, null, null);
            return keepAlive;
        }

        if (!headers.TryGetValue("Encapsulated", out var encapsulated))
        {
            Write(output, "400 Bad Request", null, null, null);
            return false;
        }

        // Encapsulated: req-hdr=0, req-body=123 (or res-hdr / null-body); the last entry starts the body.
        var sections = encapsulated.Split(',').Select(x => x.Split('='))
            .Select(x => (Name: x[0].Trim().ToLowerInvariant(), Offset: int.Parse(x[1].Trim(), CultureInfo.InvariantCulture)))
            .OrderBy(x => x.Offset).ToList();
        var body = sections[^1];
        var httpHeaders = new byte[body.Offset];
        input.ReadExactly(httpHeaders);
        var content = body.Name.EndsWith("-body", StringComparison.Ordinal) && body.Name != "null-body"
            ? ReadChunked(input, headers.ContainsKey("Preview"), output)
            : null;

        if (content != null && content.AsSpan().IndexOf(Eicar) >= 0)
        {
            var page = Encoding.UTF8.GetBytes("Blocked by the antivirus stand-in: EICAR test file.\n");
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain; charset=utf-8\r\n"
                                                   + $"Content-Length: {page.Length}\r\n\r\n");
            Write(output, "200 OK", "X-Infection-Found: Type=0; Resolution=2; Threat=EICAR-Test-File;\r\n"
                                    + $"Encapsulated: res-hdr=0, res-body={response.Length}\r\n", response, page);
            Console.WriteLine($"{method} {uri.AbsolutePath} {content.Length} bytes -> 200 blocked (EICAR-Test-File)");
        }
        else if (headers.TryGetValue("Allow", out var allow) && allow.Contains("204", StringComparison.Ordinal))
        {
            Write(output, "204 No Content", null, null, null);
            Console.WriteLine($"{method} {uri.AbsolutePath} {content?.Length ?? 0} bytes -> 204 clean");
        }
        else
        {
            // No 204 allowed: the message goes back unchanged.
            var headerName = sections.Count > 1 ? sections[0].Name : method == "REQMOD" ? "req-hdr" : "res-hdr";
            var bodyName = content == null ? "null-body" : headerName[..3] + "-body";
            var headerPart = httpHeaders.Length > 0 ? $"{headerName}=0, " : string.Empty;
            Write(output, "200 OK", $"Encapsulated: {headerPart}{bodyName}={httpHeaders.Length}\r\n", httpHeaders, content);
            Console.WriteLine($"{method} {uri.AbsolutePath} {content?.Length ?? 0} bytes -> 200 clean, unchanged");
        }

        return keepAlive;
    }

    /// <summary>
    /// Reads a chunked body up to its last (empty) chunk. With a preview that does not end in "ieof" the client
    /// waits for 100 Continue before it sends the rest.
    /// </summary>
    private static byte[] ReadChunked(Stream input, bool preview, Stream output)
    {
        using var memory = new MemoryStream();
        while (true)
        {
            var sizeLine = ReadLine(input) ?? throw new IOException("the client closed the connection in the body");
            var semicolon = sizeLine.IndexOf(';');
            var size = int.Parse(semicolon < 0 ? sizeLine.Trim() : sizeLine[..semicolon].Trim(), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
            if (size == 0)
            {
                while (!string.IsNullOrEmpty(ReadLine(input)))
                {
                }

                if (preview && !sizeLine.Contains("ieof", StringComparison.OrdinalIgnoreCase))
                {
                    preview = false;
                    output.Write("ICAP/1.0 100 Continue\r\n\r\n"u8);
                    continue;
                }

                return memory.ToArray();
            }

            var chunk = new byte[size];
            input.ReadExactly(chunk);
            memory.Write(chunk);
            ReadLine(input);
        }
    }

    /// <summary> Writes an ICAP answer; the HTTP headers and body, when given, follow encapsulated. </summary>
    private static void Write(Stream output, string status, string headers, byte[] httpHeaders, byte[] body)
    {
        var text = new StringBuilder("ICAP/1.0 ").Append(status).Append("\r\nISTag: ").Append(IsTag).Append("\r\n")
            .Append(headers ?? string.Empty);
        if (headers == null || !headers.Contains("Encapsulated:", StringComparison.Ordinal))
        {
            text.Append("Encapsulated: null-body=0\r\n");
        }

        output.Write(Encoding.ASCII.GetBytes(text.Append("\r\n").ToString()));
        if (httpHeaders != null)
        {
            output.Write(httpHeaders);
        }

        if (body != null)
        {
            if (body.Length > 0)
            {
                output.Write(Encoding.ASCII.GetBytes(body.Length.ToString("X", CultureInfo.InvariantCulture) + "\r\n"));
                output.Write(body);
                output.Write("\r\n"u8);
            }

            output.Write("0\r\n\r\n"u8);
        }

        output.Flush();
    }

    /// <summary> One line without its CRLF; null when the connection closes before any byte. </summary>
    private static string ReadLine(Stream input)
    {
        var bytes = new List<byte>(128);
        for (var value = input.ReadByte(); value != '\n'; value = input.ReadByte())
        {
            if (value < 0)
            {
                return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
            }

            if (value != '\r')
            {
                bytes.Add((byte)value);
            }
        }

        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
