/*
 * Drains the DLP scan queue in batches and stores a verdict for each claimed entry. ProcessPending
 * claims entries and Process checks the profile, resolves endpoints through GetEndpoints and
 * ResolveService, and loads the file into memory once. It then tries Scan against each endpoint in
 * turn until one answers. Scan writes the ICAP request by hand over a raw TCP connection and reads
 * back only the status line and headers through ReadLine. Finish is the one place that writes a
 * status, and it also fills the content-hash cache for clean and blocked results.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Impl.Dlp;

/// <summary>
/// Runs the queued DLP scans: claims pending entries from the queue, sends each file to the ICAP servers of
/// its profile (REQMOD for uploads, RESPMOD for every other action) and stores the verdict. ICAP 204 means the
/// file is clean (Completed); 200 (the scanner changed the content) or 403 blocks it (Blocked); anything else,
/// or no server answering, leaves the entry in Error, which the queue hands out again until its attempts run out.
/// </summary>
public sealed class FileDlpProcessingExecutor : IFileDlpProcessingExecutor
{
    /// <summary> Entries claimed from the queue at a time. </summary>
    private const int BatchSize = 20;

    /// <summary> Timeout used when a profile leaves a timeout at 0. </summary>
    private const int DefaultTimeoutMs = 30000;

    /// <summary>
    /// Standard ICAP port, used when a server's port is 0 or less.
    /// </summary>
    private const int DefaultIcapPort = 1344;

    /// <summary> Response headers by which ICAP scanners name what they found. </summary>
    private static readonly string[] FindingHeaders =
        { "X-Infection-Found", "X-Violations-Found", "X-Virus-ID", "X-Blocked-Reason" };

    private readonly IFileDlpProcessingRepository _repository;
    private readonly IDlpSettingsService _dlpSettingsService;
    private readonly IFileService _fileService;
    private readonly IFileDlpCacheRepository _cacheRepository;
    private readonly ILogger _logger;

    public FileDlpProcessingExecutor(IFileDlpProcessingRepository repository, IDlpSettingsService dlpSettingsService,
        IFileService fileService, IFileDlpCacheRepository cacheRepository, ILogger<FileDlpProcessingExecutor> logger)
    {
        _repository = repository;
        _dlpSettingsService = dlpSettingsService;
        _fileService = fileService;
        _cacheRepository = cacheRepository;
        _logger = logger;
    }

    /// <summary>
    /// Processes batches of claimed entries until the queue has no more, a batch hands back an entry already
    /// processed in this call (it waits for the next call), or the token is cancelled.
    /// </summary>
    public void ProcessPending(CancellationToken cancellationToken)
    {
        // Ids seen during this call, so a batch that hands back an already handled entry can be
        // detected.
        var processed = new HashSet<long>();
        while (!cancellationToken.IsCancellationRequested)
        {
            List<FileDlpProcessingEntity> batch;
            try
            {
                // A failure to claim ends the whole call rather than one batch; nothing has been
                // claimed, so there is nothing to finish.
                batch = _repository.AcquireForProcessing(BatchSize);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "DLP queue could not be read: {Message}", exception.Message);
                return;
            }

            if (batch == null || batch.Count == 0)
            {
                return;
            }

            var repeated = false;
            foreach (var entry in batch)
            {
                // A repeated entry is still processed in this batch, and the loop then stops after
                // it.
                repeated |= !processed.Add(entry.Id);
                Process(entry, cancellationToken);
            }

            // A short batch means the queue is drained. With a batch of 7, the call returns; with
            // a full batch of 20 new ids, it claims again.
            if (repeated || batch.Count < BatchSize)
            {
                return;
            }
        }
    }

    private void Process(FileDlpProcessingEntity entry, CancellationToken cancellationToken)
    {
        try
        {
            // GetProfile turns an ApiException into null, so a deleted profile ends as Skipped,
            // not Error.
            var profile = GetProfile(entry.DlpSettingsId);
            if (profile == null || !profile.Enabled || !profile.IsActive)
            {
                Finish(entry, FileDlpProcessingStatus.Skipped, "Профиль DLP не найден или отключён.", null);
                return;
            }

            var endpoints = GetEndpoints(profile, entry.Action);
            if (endpoints.Count == 0)
            {
                Finish(entry, FileDlpProcessingStatus.Skipped, "Для профиля DLP не задан ICAP-сервер.", null);
                return;
            }

            var file = _fileService.GetByRequest(new FileRequest { Id = entry.FileId, CancellationToken = cancellationToken });
            if (file?.Stream == null)
            {
                Finish(entry, FileDlpProcessingStatus.Error, "Файл не найден.", null);
                return;
            }

            // The file is buffered once because the same bytes may go to several servers and are
            // hashed for the cache.
            byte[] content;
            using (var stream = file.Stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                content = memory.ToArray();
            }

            var errors = new List<string>();
            // Endpoints are tried in order, and the first server that gives a usable answer
            // decides the verdict.
            foreach (var (host, port, service) in endpoints)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    var verdict = Scan(profile, host, port, service, entry.Action, file.File, content);
                    if (verdict.Clean)
                    {
                        Finish(entry, FileDlpProcessingStatus.Completed, null, content);
                    }
                    else
                    {
                        Finish(entry, FileDlpProcessingStatus.Blocked,
                            verdict.Finding ?? "Доступ к файлу запрещён системой DLP/антивирусом.", content);
                    }

                    return;
                }
                catch (Exception exception) when (exception is IOException or SocketException or IcapException
                                                      or TimeoutException or OperationCanceledException)
                {
                    _logger.LogWarning(exception, "ICAP server {Host}:{Port}/{Service} failed for file {FileId}: {Message}",
                        host, port, service, entry.FileId, exception.Message);
                    errors.Add($"{host}:{port}/{service}: {exception.Message}");
                }
            }

            // The error list is empty only when cancellation stopped the loop before any server
            // was tried.
            Finish(entry, FileDlpProcessingStatus.Error,
                errors.Count == 0 ? "Проверка прервана." : string.Join("\n", errors), null);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "DLP scan {EntryId} of file {FileId} failed: {Message}", entry.Id, entry.FileId,
                exception.Message);
            Finish(entry, FileDlpProcessingStatus.Error, exception.Message, null);
        }
    }

    private DlpSettingsDto GetProfile(long settingsId)
    {
        try
        {
            return _dlpSettingsService.GetById(settingsId, null);
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the verdict; a clean or blocked verdict is also kept in the cache under the content's hash and
    /// size, so the same content is not scanned again.
    /// </summary>
    private void Finish(FileDlpProcessingEntity entry, FileDlpProcessingStatus status, string lastError, byte[] content)
    {
        entry.Status = status;
        entry.LastError = lastError;
        entry.UpdatedAtUtc = DateTime.UtcNow;
        _repository.Update(entry);

        // Error and Skipped results, and calls without content, are never cached, so that content
        // is scanned again next time.
        if (content == null || status is not (FileDlpProcessingStatus.Completed or FileDlpProcessingStatus.Blocked))
        {
            return;
        }

        // The key is the Base64 SHA-256 of the bytes plus their length, combined with customer,
        // action and profile, so one result is not reused under a different profile or action.
        _cacheRepository.Upsert(new FileDlpCacheEntity
        {
            Hash = Convert.ToBase64String(SHA256.HashData(content)),
            Size = content.LongLength,
            CustomerId = entry.CustomerId,
            Action = entry.Action,
            DlpSettingsId = entry.DlpSettingsId,
            Status = status,
            LastError = lastError,
            LastCheckedAtUtc = entry.UpdatedAtUtc
        });
    }

    /// <summary>
    /// The servers of the profile that have a host and a service for the action; the profile's own server
    /// when none has.
    /// </summary>
    private static List<(string Host, int Port, string Service)> GetEndpoints(DlpSettingsDto profile, DlpScanActions action)
    {
        var endpoints = new List<(string, int, string)>();
        // A null server list counts as empty, which leads to the single-server fallback below.
        foreach (var server in profile.Servers ?? new List<IcapServerDto>())
        {
            // The profile server's Name is the default service for every listed server that lacks
            // its own REQMOD or RESPMOD service.
            var service = ResolveService(server.ReqmodService, server.RespmodService, profile.Server?.Name, action);
            if (!string.IsNullOrWhiteSpace(server.Host) && !string.IsNullOrWhiteSpace(service))
            {
                endpoints.Add((server.Host, server.Port > 0 ? server.Port : DefaultIcapPort, service));
            }
        }

        // The profile's own server is used only when no listed server has both a host and a
        // service.
        if (endpoints.Count == 0 && profile.Server != null)
        {
            var service = ResolveService(profile.Server.ReqmodService, profile.Server.RespmodService, profile.Server.Name, action);
            if (!string.IsNullOrWhiteSpace(profile.Server.Host) && !string.IsNullOrWhiteSpace(service))
            {
                endpoints.Add((profile.Server.Host, profile.Server.Port > 0 ? profile.Server.Port : DefaultIcapPort, service));
            }
        }

        return endpoints;
    }

    private static string ResolveService(string reqmod, string respmod, string defaultService, DlpScanActions action)
    {
        // Upload uses the REQMOD service and Download the RESPMOD one, each falling back to the
        // default. Every other action gets only the default service.
        return action switch
        {
            DlpScanActions.Upload => string.IsNullOrWhiteSpace(reqmod) ? defaultService : reqmod,
            DlpScanActions.Download => string.IsNullOrWhiteSpace(respmod) ? defaultService : respmod,
            _ => defaultService
        };
    }

    /// <summary>
    /// One ICAP exchange (RFC 3507) carrying the whole file, chunked, without preview.
    /// </summary>
    private static IcapVerdict Scan(DlpSettingsDto profile, string host, int port, string service, DlpScanActions action,
        FileDataModel file, byte[] content)
    {
        var fileName = string.IsNullOrEmpty(file?.Name) ? "file" : file.Name;
        var mimeType = string.IsNullOrEmpty(file?.MimeType) ? "application/octet-stream" : file.MimeType;
        // Uploads are wrapped as an HTTP request for REQMOD; every other action is wrapped as an
        // HTTP response for RESPMOD.
        var isRequest = action == DlpScanActions.Upload;

        var httpHeader = new StringBuilder();
        if (isRequest)
        {
            // The file name becomes the request path, escaped, so "a b.txt" gives "POST /a%20b.txt
            // HTTP/1.1".
            httpHeader.Append("POST /").Append(Uri.EscapeDataString(fileName)).Append(" HTTP/1.1\r\n");
            httpHeader.Append("Host: ").Append(host).Append("\r\n");
        }
        else
        {
            // RESPMOD expects an encapsulated response, so a plain 200 status line stands in front
            // of the file body.
            httpHeader.Append("HTTP/1.1 200 OK\r\n");
        }

        httpHeader.Append("Content-Type: ").Append(mimeType).Append("\r\n");
        httpHeader.Append("Content-Length: ").Append(content.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");
        var httpHeaderBytes = Encoding.ASCII.GetBytes(httpHeader.ToString());

        // A service given as "avscan" or "/avscan" gives the same path.
        var path = service.StartsWith('/') ? service : "/" + service;
        var icapHeader = new StringBuilder();
        icapHeader.Append(isRequest ? "REQMOD" : "RESPMOD").Append(" icap://").Append(host).Append(':')
            .Append(port.ToString(CultureInfo.InvariantCulture)).Append(path).Append(" ICAP/1.0\r\n");
        icapHeader.Append("Host: ").Append(host).Append("\r\n");
        // This lets the server answer 204 without sending the content back, which Scan reads as
        // clean.
        icapHeader.Append("Allow: 204\r\n");
        // Profile headers are added verbatim; entries with a blank key are skipped.
        foreach (var header in profile.IcapHeaders ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(header.Key))
            {
                icapHeader.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
        }

        // The body offset is the byte length of the encapsulated HTTP header. A 60-byte header
        // gives "req-body=60".
        icapHeader.Append("Encapsulated: ").Append(isRequest ? "req-hdr=0, req-body=" : "res-hdr=0, res-body=")
            .Append(httpHeaderBytes.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");

        using var client = new TcpClient();
        var connectTimeout = profile.ConnectTimeoutMs > 0 ? profile.ConnectTimeoutMs : DefaultTimeoutMs;
        // ConnectAsync is waited on with its own timeout, because SendTimeout and ReceiveTimeout
        // apply only after the connection is made.
        if (!client.ConnectAsync(host, port).Wait(connectTimeout))
        {
            throw new TimeoutException($"no connection within {connectTimeout} ms");
        }

        client.SendTimeout = profile.WriteTimeoutMs > 0 ? profile.WriteTimeoutMs : DefaultTimeoutMs;
        client.ReceiveTimeout = profile.ReadTimeoutMs > 0 ? profile.ReadTimeoutMs : DefaultTimeoutMs;
        using var stream = client.GetStream();

        stream.Write(Encoding.ASCII.GetBytes(icapHeader.ToString()));
        stream.Write(httpHeaderBytes);
        // Empty content sends no data chunk, only the terminating zero chunk.
        if (content.Length > 0)
        {
            // The chunk size is written in hex: 300 bytes give "12C", followed by CRLF.
            stream.Write(Encoding.ASCII.GetBytes(content.Length.ToString("X", CultureInfo.InvariantCulture) + "\r\n"));
            stream.Write(content);
            stream.Write("\r\n"u8);
        }

        // The zero-length chunk ends the body; no ieof marker is needed since no preview is used.
        stream.Write("0\r\n\r\n"u8);
        stream.Flush();

        var statusLine = ReadLine(stream) ?? throw new IcapException("the ICAP server closed the connection");
        // "ICAP/1.0 204 No Content" splits into the version, "204" and "No Content". The third
        // part keeps its spaces and appears only in error messages.
        var parts = statusLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].StartsWith("ICAP/", StringComparison.OrdinalIgnoreCase)
                             || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
        {
            throw new IcapException($"not an ICAP answer: {statusLine}");
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Headers are read up to the first blank line. Any encapsulated body after that is never
        // read.
        for (var line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                // Names are matched case-insensitively, and a repeated header keeps its last
                // value.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        // The first non-empty finding in FindingHeaders order wins.
        var finding = FindingHeaders.Select(x => headers.TryGetValue(x, out var value) ? value : null)
            .FirstOrDefault(x => !string.IsNullOrEmpty(x));
        // A 204 that still carries a finding header counts as blocked. Any status other than 200,
        // 204 or 403 throws, so the next server is tried.
        return status switch
        {
            204 => finding == null ? IcapVerdict.CleanVerdict : new IcapVerdict(false, finding),
            200 or 403 => new IcapVerdict(false, finding),
            _ => throw new IcapException($"ICAP {status} {(parts.Length > 2 ? parts[2] : string.Empty)}".TrimEnd())
        };
    }

    /// <summary>
    /// One CRLF-terminated line of the answer, without the line end; null when the connection is closed first.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        // The stream is read one byte at a time so nothing past the header block is consumed.
        var bytes = new List<byte>(128);
        while (true)
        {
            var value = stream.ReadByte();
            if (value < 0)
            {
                // Null comes back only when the connection closes before any byte; a partial last
                // line is still returned.
                if (bytes.Count == 0)
                {
                    return null;
                }

                break;
            }

            if (value == '\n')
            {
                break;
            }

            // Carriage returns are dropped wherever they appear, so bare LF line ends are also
            // accepted.
            if (value != '\r')
            {
                bytes.Add((byte)value);
            }
        }

        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    private sealed record IcapVerdict(bool Clean, string Finding)
    {
        public static readonly IcapVerdict CleanVerdict = new(true, null);
    }

    /// <summary>
    /// Private, so it can only be raised by Scan and caught by the filter in Process.
    /// </summary>
    private sealed class IcapException(string message) : Exception(message);
}
