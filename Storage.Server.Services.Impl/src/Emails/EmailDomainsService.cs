/*
 * Manages a customer's email domains on mail servers. It builds the records a domain needs,
 * registers the domain with the mail server integration, and stores the result as a JSON record
 * list. It also checks live DNS to verify domain ownership and to mark each stored record as found
 * or not. One lazily created DNS client is shared by all lookups, and the servers resolved for a
 * domain are kept in a cache that `Dispose` releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using EmailServer = Storage.Server.Dal.Emails.Entities.EmailServer;

namespace Storage.Server.Services.Impl.Emails
{
    public sealed class EmailDomainsService : IEmailDomainsService, IDisposable
    {
        private readonly Dal.Emails.IEmailDomainsRepository _emailDomainsRepository;
        private readonly Dal.Emails.IEmailServerRepository _emailServerRepository;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly object _lock = new();
        /// <summary>
        /// Created on first use by the `LookupClient` property; read it through that property, not
        /// directly.
        /// </summary>
        private ILookupClient _lookupClient;
        private ILookupClient LookupClient
        {
            // Double-checked lazy initialization: the outer null test skips the lock once a client
            // exists. The `??=` inside the lock means concurrent first callers still create only
            // one instance.
            get
            {
                if (_lookupClient == null)
                {
                    lock (_lock)
                    {
                        _lookupClient ??= new LookupClient();
                    }
                }
                return _lookupClient;
            }
        }

        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by "domain:customerId" in `GetEmailServer`; only non-empty server lists are
        /// stored.
        /// </summary>
        private readonly Cache<string, ICollection<EmailServer>> _serverCache;

        public EmailDomainsService(Dal.Emails.IEmailDomainsRepository emailDomainsRepository, ILoggerFactory loggerFactory, Dal.Emails.IEmailServerRepository emailServerRepository, IEmailServerIntegrationService emailServerIntegrationService)
        {
            _emailDomainsRepository = emailDomainsRepository;
            _logger = loggerFactory.CreateLogger<EmailDomainsService>();
            _emailServerRepository = emailServerRepository;
            _emailServerIntegrationService = emailServerIntegrationService;
            _serverCache = new Cache<string, ICollection<EmailServer>>(600);
        }

        /// <summary>
        /// check email domain linked to server
        /// </summary>
        /// <param name="domain">domain of email</param>
        /// <param name="check">check record of domain to server</param>
        /// <param name="serverId">server</param>
        /// <param name="record">record info for add to dnz</param>
        public CheckDomainStatus LinkDomain(string domain, bool check, int serverId, out string record)
        {
            // The server is read again inside `LinkRecordInfo`, which throws if it is missing.
            var server = _emailServerRepository.Get(serverId);
            var checkRecord = LinkRecordInfo(serverId);
            // The out value is set before the duplicate check, so callers get the record text even
            // when the result is `Exists`.
            record = checkRecord;
            domain = domain.ToLowerInvariantLocal();
            if (_emailDomainsRepository.GetByDomain(domain, server.CustomerId).Count > 0)
                return CheckDomainStatus.Exists;
            var status = CheckDomainStatus.None;
            // With `check` false, no DNS query runs and the result is `None`.
            if (check)
            {
                try
                {
                    var dns = LookupClient.Query(domain, QueryType.A);
                    // A DNS answer of "Non-Existent Domain" on the A query means the domain is not
                    // registered. Other DNS errors still go on to the TXT lookup.
                    if (dns.HasError && dns.ErrorMessage == "Non-Existent Domain")
                        return CheckDomainStatus.NotExists;
                    var dnsRecords = LookupClient.Query(domain, QueryType.TXT).Answers.OfType<TxtRecord>();
                    // Only the first text string of each TXT record is trimmed and compared
                    // exactly. Any matching record gives `Success`.
                    return dnsRecords.Any(x => x.Text.First().Trim() == checkRecord) ? CheckDomainStatus.Success : CheckDomainStatus.NotExistsRecord;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Check email domain {Domain} error, {ExMessage}", domain, ex.Message);
                    return CheckDomainStatus.Error;
                }
            }

            return status;
        }

        public void DeleteEmailDomain(long id)
        {
            _emailDomainsRepository.Delete(id);
        }

        /// <summary>
        /// Throws `ApiException` for an unknown id. When `isCheck` is set and JSON is stored, it
        /// refreshes each record's `IsSuccess` against live DNS and saves the list back.
        /// </summary>
        public EmailDomainExtended GetEmailDomain(long id, bool isCheck)
        {
            var domain = _emailDomainsRepository.Get(id);
            if (domain == null)
                throw new ApiException(ApiStatusCode.BadRequest, "Domain not exists");
            var domainRecords = !string.IsNullOrEmpty(domain.Json) ? JsonConvert.DeserializeObject<EmailDomainJson>(domain.Json) : null;
            if (domainRecords != null && isCheck)
            {
                var queryResult = LookupClient.Query(domain.Domain, QueryType.A);
                // Verification runs unless the domain itself is reported as non-existent.
                if (!queryResult.HasError || queryResult.ErrorMessage != "Non-Existent Domain")
                {
                    // Records are grouped by kind so each kind costs one DNS query. If a lookup
                    // throws, no branch matches and that group's flags keep their stored values.
                    foreach (var rec in domainRecords.Records.GroupBy(x => x.Record))
                    {
                        if (rec.Key == DnsRecord.MX && TryGetRecord<MxRecord>(domain.Domain, QueryType.MX, out var records))
                        {
                            var mxRecords = records as MxRecord[] ?? records.ToArray();
                            foreach (var record in rec)
                            {
                                // An MX entry matches on both priority and host. The host may
                                // equal the stored value after trimming, or be the stored value
                                // plus a trailing dot. For example, stored "mx.example.com" with
                                // priority 0 matches a DNS answer "mx.example.com." with
                                // preference 0.
                                record.IsSuccess = mxRecords.Any(x => x.Preference == record.Priority && (x.Exchange.Value.Trim() == (record.Value) || x.Exchange.Value == (record.Value + ".")));
                            }
                            continue;
                        }

                        if (rec.Key == DnsRecord.SPF && TryGetRecord<TxtRecord>(domain.Domain, QueryType.TXT, out var txtRecords))
                        {
                            var txtRr = txtRecords as TxtRecord[] ?? txtRecords.ToArray();
                            foreach (var record in rec)
                            {
                                // Only the first text string of a TXT answer is compared, either
                                // exactly or trimmed against the value plus a trailing dot.
                                record.IsSuccess = txtRr.Any(x => x.Text.First() == record.Value || x.Text.First().Trim() == (record.Value + "."));
                            }
                            continue;
                        }

                        // DKIM keys are published under the fixed "dkim._domainkey" label of the
                        // domain, matching the `Name` set in `AddDomain`.
                        if (rec.Key == DnsRecord.DKIM && TryGetRecord<TxtRecord>("dkim._domainkey." + domain.Domain, QueryType.TXT, out var dkimRecords))
                        {
                            var dkimRr = dkimRecords as TxtRecord[] ?? dkimRecords.ToArray();
                            foreach (var record in rec)
                            {
                                record.IsSuccess = dkimRr.Any(x => x.Text.First() == record.Value || x.Text.First().Trim() == (record.Value + "."));
                            }
                        }
                    }

                    // Runs even if some lookups failed, so the stored JSON always reflects the
                    // latest `IsSuccess` flags.
                    _emailDomainsRepository.UpdateJson(domain.Id, JsonConvert.SerializeObject(domainRecords));
                }
            }
            return new EmailDomainExtended(){Domain = domain.Domain, CustomerId = domain.CustomerId, ServerId = domain.ServerId, Id = domain.Id, JsonObject = domainRecords};
        }

        /// <summary>
        /// Returns true with possibly empty results whenever the query completes. It returns false,
        /// with an empty list, only when the query throws; the error is logged.
        /// </summary>
        private bool TryGetRecord<T>(string domain, QueryType type, out IEnumerable<T> record) where T:DnsResourceRecord
        {
            record = new List<T>(0);
            try
            {
                var dns = LookupClient.Query(domain, type);
                record = dns.Answers?.OfType<T>() ?? new List<T>(0);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "get domain {Domain} {QueryType} record error, {ExMessage}", domain, type, ex.Message);
            }

            return false;
        }

        public IEnumerable<EmailDomain> GetEmailDomains(long serverId, int customerId)
        {
            return _emailDomainsRepository.GetAll(serverId, customerId);
        }

        /// <summary>
        /// Order matters: the domain is first created on the mail server to get DKIM keys, then MX
        /// records are fetched. Only after both succeed is the row stored. Either failure deletes
        /// the domain from the mail server and throws.
        /// </summary>
        public EmailDomain AddDomain(string domain, int customerId, int serverId)
        {
            var emailDomain = new EmailDomain(){Domain = domain, CustomerId = customerId, ServerId = serverId};
            var domainInfo = new EmailDomainJson()
            {
                Records = new List<EmailDomainRecord>()
                {
                    new EmailDomainRecord(){Name = "", Type = DnsRecordType.TXT, Value = "v=spf1 +mx ~all", Record = DnsRecord.SPF}
                }
            };
            var server = _emailServerRepository.Get(serverId);
            if(server == null)
                throw new ApiException(ApiStatusCode.BadRequest, $"Not found server with id {serverId}");

            var userMailbox = new UserEmail(){EmailServer = server};
            var dkimKeys = _emailServerIntegrationService.CreateDomain(domain, userMailbox);
            var dkimKeysArr = dkimKeys as string[] ?? dkimKeys.ToArray();
            // At least one non-blank key is required. Otherwise the domain just created on the
            // mail server is removed and error 54008 is thrown.
            if (dkimKeysArr.FastAny() && dkimKeysArr.Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                // Each non-empty key becomes its own DKIM TXT record with the "k=rsa;p=" prefix.
                domainInfo.Records.AddRange(dkimKeysArr.Where(x => !string.IsNullOrEmpty(x)).Select(x => new EmailDomainRecord()
                    {Type = DnsRecordType.TXT, Value = "k=rsa;p=" + x, Name = "dkim._domainkey", Record = DnsRecord.DKIM}));
            }
            else
            {
                _ = _emailServerIntegrationService.DeleteDomain(domain, userMailbox);
                throw new ApiException(ApiStatusCode.BadRequest, 54008, "CantCreateDomain");
            }

            // MX hosts come from the server's own domains, and each gets priority 0, which
            // `GetEmailDomain` later compares with the MX preference.
            if (_emailServerIntegrationService.TryGetMXRecords(server.Domains, new UserEmail() {EmailServer = new EmailServer(){Id = serverId}}, out var recs))
                domainInfo.Records.AddRange(recs.Select(x => new EmailDomainRecord(){Type = DnsRecordType.MX, Value = x, Priority = 0, Record = DnsRecord.MX}));
            else
            {
                _ = _emailServerIntegrationService.DeleteDomain(domain, userMailbox);
                throw new ApiException(ApiStatusCode.BadRequest, 54007, "NotExistsMxRecords");
            }
            emailDomain.Json = JsonConvert.SerializeObject(domainInfo);
            emailDomain = _emailDomainsRepository.Add(emailDomain);
            return emailDomain;
        }

        /// <summary>
        /// подготавливает текстовую запись для создания на DNS
        /// </summary>
        /// <param name="serverId">id сервера для которого делается запись</param>
        public string LinkRecordInfo(long serverId)
        {
            var server = _emailServerRepository.Get(serverId);
            if (server == null)
                throw new ApiException(ApiStatusCode.BadRequest, $"Not found server with id {serverId}");
            return "portal-domain:" + CommonStringExtensions.ComputeMd5String(server.SmtpServer);
        }

        /// <summary>
        /// Returns null when the repository returns null. Servers whose ids no longer resolve are
        /// skipped.
        /// </summary>
        public ICollection<EmailServer> GetEmailServer(string domain, int customerId)
        {
            // Results are cached per domain and customerId, so each customer gets its own servers.
            var cacheKey = domain + ":" + customerId;
            var serv = _serverCache[cacheKey];
            if (serv != null)
                return serv;
            var dbDomain = _emailDomainsRepository.GetByDomain(domain, customerId);
            if (dbDomain == null)
                return null;
            var servers = new List<EmailServer>();
            foreach (var d in dbDomain)
            {
                var sr = _emailServerRepository.Get(d.ServerId);
                if (sr != null)
                    servers.Add(sr);
            }

            // Empty results are not cached, so a later call queries the repositories again.
            if (servers.FastAny())
            {
                _serverCache.SetValue(cacheKey, servers);
            }

            return servers;
        }

        public void Dispose()
        {
            _serverCache?.Dispose();
        }
    }
}
