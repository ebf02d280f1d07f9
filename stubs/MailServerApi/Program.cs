// Stand-in for the company mail server's admin API (not available here): an HTTP server on this machine that answers
// the paths 004's ApiEmailServerIntegrationService calls through WebAuthServiceProxy and EmailServiceProxy, in the
// shapes those proxies send and read.
// - POST api/v1/auth/login {login, password}: its own administrator ("MailServerApi:Login", default admin;
//   "MailServerApi:Password", default mail-admin-password) gets {"authToken":…}; a wrong one 401. Every other path
//   wants a token it gave in the Authorization header ("Bearer <token>" or the bare token), else 401.
// - Mailboxes are the local mailboxes of scripts/mail-setup.sh (system users with ~/Maildir that dovecot serves),
//   made and changed by the stand-in scripts of stubs/MailServerScripts ("MailServerApi:ScriptFolder", default
//   /script): POST api/v1/Email (create_user.sh; a taken address 409), POST api/v1/Email/ChangePassword
//   (change_password_user.sh), POST api/v1/Email/ChangeEmail (change_email.sh), GET api/v1/Email/IsExists
//   (check_email.sh). A mailbox's id is its user's uid.
// - GET api/v1/Domain/All: the domains the local postfix delivers to (postconf mydestination), the first the default.
// - Canonical names (GET api/v1/CanonicalName/GetByRewriteTo, POST and DELETE api/v1/CanonicalName) and LDAP servers
//   with their sync configs (POST api/v1/LdapServer/with-configs, GET api/v1/LdapSyncConfig/server/{id}/active) are
//   kept in memory, ids given out in order.
// Listens on "Urls" (default http://localhost:5094).

using System.Collections.Concurrent;
using MailServerApi;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:5094");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
var adminLogin = app.Configuration["MailServerApi:Login"] ?? "admin";
var adminPassword = app.Configuration["MailServerApi:Password"] ?? "mail-admin-password";
var scripts = new MailboxScripts(app.Configuration["MailServerApi:ScriptFolder"] ?? "/script");
var tokens = new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
var sync = new object();
var canonicalNames = new List<ApiCanonicalName>();
var ldapServers = new Dictionary<long, LdapServer>();
var ldapSyncConfigs = new List<LdapSyncConfig>();
long lastCanonicalNameId = 0, lastLdapServerId = 0, lastLdapSyncConfigId = 0;

IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

// The answer of a failed script: a missing mailbox 404, anything else 400, with the script's own words.
IResult ScriptError(ScriptResult result) =>
    Error(result.Error.Contains("не существует в базе") ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest,
        (result.Error + result.Output).Trim());

// Every path but the sign-in wants a token given here.
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/api/v1/auth/login", StringComparison.OrdinalIgnoreCase))
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..] : header;
        if (!tokens.ContainsKey(token.Trim()))
        {
            await Error(StatusCodes.Status401Unauthorized, "Unauthorized").ExecuteAsync(context);
            return;
        }
    }
    await next(context);
});

app.MapPost("/api/v1/auth/login", (LoginRequest request) =>
{
    if (request?.Login != adminLogin || request.Password != adminPassword)
    {
        app.Logger.LogInformation("sign-in refused for {Login}", request?.Login);
        return Error(StatusCodes.Status401Unauthorized, "Wrong login or password");
    }
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow;
    return Results.Json(new { authToken = token });
});

app.MapGet("/api/v1/Domain/All", (int? offset, int? count, string like) =>
{
    var domains = scripts.Domains();
    if (domains == null)
        return Error(StatusCodes.Status500InternalServerError, "postconf does not answer");
    return Results.Json(domains
        .Where(x => string.IsNullOrEmpty(like) || x.Name.Contains(like, StringComparison.OrdinalIgnoreCase))
        .Skip(Math.Max(0, offset ?? 0))
        .Take(count is > 0 ? count.Value : int.MaxValue));
});

app.MapPost("/api/v1/Email", (CreateEmailRequest request) =>
{
    var result = scripts.Run("create_user.sh", request?.Email, request?.Password);
    app.Logger.LogInformation("create {Email}: {Result}", request?.Email, result);
    if (result.Output == MailboxScripts.MailboxExists)
        return Error(StatusCodes.Status409Conflict, result.Output);
    return result.Failed ? ScriptError(result) : Results.Json(scripts.MailUser(request.Email));
});

app.MapPost("/api/v1/Email/ChangePassword", (CreateEmailRequest request) =>
{
    // The mailbox is named by its login (the address, or its local part on the default domain).
    var email = request?.Login ?? request?.Email ?? string.Empty;
    if (!email.Contains('@'))
        email += "@" + scripts.Domains()?.FirstOrDefault()?.Name;
    var result = scripts.Run("change_password_user.sh", email, request?.Password);
    app.Logger.LogInformation("change password of {Email}: {Result}", email, result);
    return result.Failed ? ScriptError(result) : Results.Json(scripts.MailUser(email));
});

app.MapPost("/api/v1/Email/ChangeEmail", (ChangeEmailRequest request) =>
{
    var result = scripts.Run("change_email.sh", request?.Email, request?.NewEmail);
    app.Logger.LogInformation("rename {Email} to {NewEmail}: {Result}", request?.Email, request?.NewEmail, result);
    if (result.Output == MailboxScripts.MailboxExists)
        return Error(StatusCodes.Status409Conflict, result.Output);
    return result.Failed ? ScriptError(result) : Results.Json(request);
});

app.MapGet("/api/v1/Email/IsExists", (string email) =>
{
    var result = scripts.Run("check_email.sh", email);
    if (result.Failed || result.Output.Contains("указан не верно"))
        return Error(StatusCodes.Status400BadRequest, (result.Error + result.Output).Trim());
    return Results.Json(new { isExists = !result.Output.Contains("не существует в базе") && result.Output.Contains("существует в базе") });
});

app.MapGet("/api/v1/CanonicalName/GetByRewriteTo", (string rewriteTo) =>
{
    lock (sync)
    {
        return Results.Json(canonicalNames.Where(x => string.Equals(x.RewriteTo, rewriteTo, StringComparison.OrdinalIgnoreCase)).ToList());
    }
});

app.MapPost("/api/v1/CanonicalName", (ApiCanonicalName request) =>
{
    if (string.IsNullOrWhiteSpace(request?.OriginalEmail) || string.IsNullOrWhiteSpace(request.RewriteTo))
        return Error(StatusCodes.Status400BadRequest, "originalEmail and rewriteTo are required");
    lock (sync)
    {
        if (canonicalNames.Any(x => x.Type == request.Type && string.Equals(x.OriginalEmail, request.OriginalEmail, StringComparison.OrdinalIgnoreCase)))
            return Error(StatusCodes.Status409Conflict, "Canonical name " + request.OriginalEmail + " already exists");
        var name = new ApiCanonicalName { Id = ++lastCanonicalNameId, OriginalEmail = request.OriginalEmail, RewriteTo = request.RewriteTo, Type = request.Type, Status = 0 };
        canonicalNames.Add(name);
        app.Logger.LogInformation("canonical name {Id}: {OriginalEmail} -> {RewriteTo}", name.Id, name.OriginalEmail, name.RewriteTo);
        return Results.Json(name);
    }
});

app.MapDelete("/api/v1/CanonicalName", (int canonicalNameType, string originalEmail) =>
{
    lock (sync)
    {
        var name = canonicalNames.FirstOrDefault(x => x.Type == canonicalNameType && string.Equals(x.OriginalEmail, originalEmail, StringComparison.OrdinalIgnoreCase));
        if (name == null)
            return Error(StatusCodes.Status404NotFound, "Canonical name " + originalEmail + " not found");
        canonicalNames.Remove(name);
        app.Logger.LogInformation("canonical name {Id} deleted", name.Id);
        return Results.Json(name);
    }
});

// A server with its sync configs: a known id is replaced, id 0 or an unknown one gets the next; the server's configs
// are the ones given.
app.MapPost("/api/v1/LdapServer/with-configs", (LdapServerWithConfigsRequest request) =>
{
    if (request?.LdapServerEntity == null)
        return Error(StatusCodes.Status400BadRequest, "ldapServerEntity is required");
    lock (sync)
    {
        var server = request.LdapServerEntity;
        if (!ldapServers.ContainsKey(server.Id))
            server.Id = ++lastLdapServerId;
        server.Timestamp ??= DateTime.UtcNow;
        ldapServers[server.Id] = server;
        var kept = ldapSyncConfigs.Where(x => x.LdapServerId == server.Id).ToList();
        ldapSyncConfigs.RemoveAll(x => x.LdapServerId == server.Id);
        foreach (var config in request.LdapSyncConfigs ?? [])
        {
            if (!kept.Any(x => x.Id == config.Id) || ldapSyncConfigs.Any(x => x.Id == config.Id))
                config.Id = ++lastLdapSyncConfigId;
            config.LdapServerId = server.Id;
            config.LdapServer = null;
            config.Timestamp ??= DateTime.UtcNow;
            ldapSyncConfigs.Add(config);
        }
        app.Logger.LogInformation("LDAP server {Id} ({Server}:{Port}) with sync configs {Configs}", server.Id, server.Server, server.Port,
            string.Join(",", ldapSyncConfigs.Where(x => x.LdapServerId == server.Id).Select(x => x.Id)));
        return Results.Json(server);
    }
});

app.MapGet("/api/v1/LdapSyncConfig/server/{id:long}/active", (long id) =>
{
    lock (sync)
    {
        if (!ldapServers.ContainsKey(id))
            return Error(StatusCodes.Status404NotFound, "LDAP server " + id + " not found");
        return Results.Json(ldapSyncConfigs.Where(x => x.LdapServerId == id && x.Status == 1).ToList());
    }
});

app.MapFallback(() => Error(StatusCodes.Status404NotFound, "Not found"));

app.Run();

namespace MailServerApi
{
    /// <summary> Stand-in for the mail server's admin API: the scripts of its mailboxes and the settings of its postfix. </summary>
    public sealed class MailboxScripts(string folder)
    {
        /// <summary> What create_user.sh and change_email.sh print for a taken address (the phrase the C# compares). </summary>
        public const string MailboxExists = "Почтовый ящик уже существует";

        public ScriptResult Run(string script, params string[] arguments) =>
            Execute("bash", [Path.Combine(folder, script), .. arguments.Select(x => x ?? string.Empty)]);

        /// <summary> The domains that the local postfix delivers to, in its order; null when postconf fails. </summary>
        public List<ApiEmailDomain> Domains()
        {
            var result = Execute("postconf", ["-h", "mydestination"]);
            if (result.Failed)
                return null;
            return result.Output.Split([',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select((name, i) => new ApiEmailDomain { Id = i + 1, Name = name, Status = 1, IsDefault = i == 0 })
                .ToList();
        }

        /// <summary> The mailbox of an address: its user's uid as the id, and its domain's id. </summary>
        public MailUser MailUser(string email)
        {
            var uid = Execute("id", ["-u", email.Split('@')[0]]);
            var domain = Domains()?.FirstOrDefault(x => string.Equals(x.Name, email.Split('@').Last(), StringComparison.OrdinalIgnoreCase));
            return new MailUser { Id = int.TryParse(uid.Output.Trim(), out var id) ? id : 0, Email = email, DomainId = domain?.Id ?? 0 };
        }

        private static ScriptResult Execute(string fileName, IEnumerable<string> arguments)
        {
            var start = new System.Diagnostics.ProcessStartInfo(fileName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return new ScriptResult(process.ExitCode, output.Result, error.Result);
        }
    }

    /// <summary> Stand-in for the mail server's admin API: what a script did (a failure has a non-zero exit or writes to stderr). </summary>
    public sealed record ScriptResult(int ExitCode, string Output, string Error)
    {
        public bool Failed => ExitCode != 0 || !string.IsNullOrEmpty(Error);

        public override string ToString() => ExitCode + " " + (Error + Output).Trim();
    }

    /// <summary> Stand-in for the mail server's admin API: the sign-in body. </summary>
    public sealed record LoginRequest(string Login, string Password);

    /// <summary> Stand-in for the mail server's admin API: a mailbox to make, or whose password to set. </summary>
    public sealed class CreateEmailRequest
    {
        public string Login { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public int DomainId { get; set; }
        public string FullName { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: a mailbox's new address. </summary>
    public sealed class ChangeEmailRequest
    {
        public string Email { get; set; }
        public string NewEmail { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: a mailbox. </summary>
    public sealed class MailUser
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public long DomainId { get; set; }
        public bool DisableSmtp { get; set; }
        public bool DisableImap { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: a domain (Status 1 is active). </summary>
    public sealed class ApiEmailDomain
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: an address rewrite, mail for OriginalEmail to RewriteTo. </summary>
    public sealed class ApiCanonicalName
    {
        public long Id { get; set; }
        public string OriginalEmail { get; set; }
        public string RewriteTo { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
        public long? MtaServerId { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: an LDAP server saved with its sync configs. </summary>
    public sealed class LdapServerWithConfigsRequest
    {
        public LdapServer LdapServerEntity { get; set; }
        public List<LdapSyncConfig> LdapSyncConfigs { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: an LDAP server (Status 1 is active). </summary>
    public sealed class LdapServer
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Ldap { get; set; }
        public bool StartTls { get; set; }
        public string AuthBindUserDn { get; set; }
        public string AuthBindUserPwd { get; set; }
        public bool AuthBind { get; set; }
        public string FullNameAttribute { get; set; }
        public string StatusAttribute { get; set; }
        public bool StatusInvert { get; set; }
        public string LoginAttribute { get; set; }
        public string EmailAttribute { get; set; }
        public string UidAttribute { get; set; }
        public long? StatusMapRuleId { get; set; }
        public int Status { get; set; }
        public string Author { get; set; }
        public long AuthorId { get; set; }
        public DateTime? Timestamp { get; set; }
        public string ReferralFollowing { get; set; }
        public string DefaultPassScheme { get; set; }
    }

    /// <summary> Stand-in for the mail server's admin API: one search of an LDAP server (Status 1 is active). </summary>
    public sealed class LdapSyncConfig
    {
        public long Id { get; set; }
        public long LdapServerId { get; set; }
        public string Name { get; set; }
        public string BaseDN { get; set; }
        public string SearchFilter { get; set; }
        public string UserLoginMask { get; set; }
        public string AdminGroupDN { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public string Author { get; set; }
        public long AuthorId { get; set; }
        public DateTime? Timestamp { get; set; }
        public string Scope { get; set; }
        public LdapServer LdapServer { get; set; }
        public bool AuthOnly { get; set; }
    }
}
