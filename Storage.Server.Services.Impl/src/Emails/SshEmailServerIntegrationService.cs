/*
 * Manages mailboxes, aliases and domains on a mail server by opening an SSH session per public
 * call and running bash scripts under /script, with each script argument wrapped by Quote.
 * Connection details come from the email server record's JSON settings, which are loaded through
 * the repository by the user's linked server id, and the private key is decoded from base64. Apart
 * from the connectivity check, each command result goes through ParseResult, which turns a nonzero
 * exit, any stderr text or the duplicate-mailbox message into false. Mailbox creation and password
 * changes first apply the email format and password rules, and mailbox existence is read from
 * phrases in the check script's output.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Renci.SshNet;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Интеграция с почтовым сервером по SSH: чтобы создавать email
/// через консоль linux, перехожу по ssh на сервер и выполняю скрипт.
/// Дальше сервер работает полностью автоматически.
/// </summary>
public sealed partial class SshEmailServerIntegrationService : ISshEmailServerIntegrationService, IEmailServerIntegrationService
{
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly IEmailDomainsRepository _emailDomainsRepository;
    private readonly ILogger _logger;
    private readonly Regex _mxReg = new("(?<mx>[0-9A-Za-zА-Яа-я.-]+.).\t\\d+\tIN\tA\t[.0-9]+", RegexOptions.Compiled | RegexOptions.Multiline);
    /// <summary>
    /// Captures the text after p= up to the last double quote on that line, because .+ is greedy
    /// and does not cross a newline; the first captured character must not be a quote. For
    /// p=ABC123" ) the group is ABC123.
    /// </summary>
    private readonly Regex _pkeyReg = new(@"p=(?<pkey>[^""].+)""", RegexOptions.Compiled | RegexOptions.Multiline);
    private const char SingleQuote = '\'';
    /// <summary>
    /// Replacement for each single quote inside a quoted argument: it ends the single-quoted run,
    /// adds a quote wrapped in double quotes, then reopens the run.
    /// </summary>
    private const string EscapedSingleQuote = @"'""'""'";
    /// <summary>
    /// Besides letters and digits, only these symbols may appear in a password; whitespace, quotes
    /// and characters such as ! or $ make it invalid.
    /// </summary>
    private static readonly char[] AllowedSpecialCharsArray =
        ['|', '~', '@', '#', '%', '^', '*', '_', '+', '=', '-', '?', ':', '{', '}', '[', ']', '\\', '/'];
    private static readonly HashSet<char> SshEmailServerPasswordAllowedSpecialChars =
        new(AllowedSpecialCharsArray);

    /// <summary>
    /// Inclusive bounds on password length: 8 and 22 characters pass, while 7 and 23 fail.
    /// </summary>
    public const int EmailServerPasswordMinLength = 8;
    public const int EmailServerPasswordMaxLength = 22;

    public SshEmailServerIntegrationService(
        IEmailServerRepository emailServerRepository,
        ILoggerFactory loggerFactory,
        IEmailDomainsRepository emailDomainsRepository)
    {
        _emailServerRepository = emailServerRepository;
        _emailDomainsRepository = emailDomainsRepository;
        _logger = loggerFactory.CreateLogger<SshEmailServerIntegrationService>();
    }
    /// <summary>
    /// Verifies the given settings by connecting and running echo ok, without reading any stored
    /// server record.
    /// </summary>
    public void CheckIntegration(EmailServerIntegrationSettings item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This is built outside the try, so an invalid base64 key or a missing SSH section escapes
        // as its own exception instead of the 54017 error.
        var info = GetConnectionInfo(item);

        try
        {
            using var client = new SshClient(info);
            client.Connect();
            var result = client.RunCommand("echo ok");
            // Success needs exit status 0 and output equal to ok after trimming, compared ignoring
            // case.
            if (result.ExitStatus != 0 ||
                !string.Equals(result.Result.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
            {
                // This is thrown inside the try, so the catch below replaces it with the 54017
                // error, and callers see only that one.
                throw new ApiException(ApiStatusCode.BadRequest, "SSH check failed");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "SSH integration check failed {Server}", item.Ssh?.Server);
            throw new ApiException(ApiStatusCode.BadRequest, 54017, "SSH connection failed");
        }
    }

    /// <summary>
    /// Runs the existence check and the create script over one connection; a mailbox reported as
    /// existing or invalid throws before anything is created.
    /// </summary>
    public bool AddEmailCheckExists(string email, string password, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        CheckPassword(email, password);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = CheckEmailExistsStatus(userEmail, client);
        switch (result)
        {
            case EmailExistsStatus.Exists:
                throw new ApiException(ApiStatusCode.BadRequest, 54015, "Check exists errors");

            case EmailExistsStatus.Invalid:
                throw new ApiException(ApiStatusCode.BadRequest, 54016, "Check exists errors");

            // Reached for NotExists and also for None, so output that matches none of the check
            // script's phrases still leads to creation.
            default:
                var command = client.RunCommand($"bash /script/create_user.sh {Quote(email)} {Quote(password)}");
                return ParseResult(command, email);
        }
    }

    /// <summary>
    /// Creates the mailbox without a prior check; an existing mailbox shows up only as false when
    /// the script prints its duplicate message.
    /// </summary>
    public bool AddEmail(string email, string password, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        CheckPassword(email, password);

        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/create_user.sh {Quote(email)} {Quote(password)}");
        return ParseResult(result, email);
    }

    /// <summary>
    /// Loads the server record from the repository by the linked id and reads its JSON; a missing
    /// link, empty JSON or missing SSH section throws InvalidOperationException.
    /// </summary>
    private ConnectionInfo GetConnectionInfo(UserEmail user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (user.EmailServer == null)
            throw new InvalidOperationException(
                $"User or Customer does not have email server {user.UserId}");

        var emailServer = _emailServerRepository.Get(user.EmailServer.Id);
        if (string.IsNullOrEmpty(emailServer?.Json))
            throw new InvalidOperationException($"Server not found or not configure {user.Id};server {emailServer?.Id}");

        var json = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json!);
        if (json?.Ssh == null)
            throw new InvalidOperationException(
                $"Ssh server not found or not configure {user.Id};server {emailServer.Id}");

        return GetConnectionInfo(json);
    }

    /// <summary>
    /// Both authentication methods use the same login, and the password method carries an empty
    /// password. A null key throws ArgumentNullException and a key that is not valid base64 throws
    /// FormatException.
    /// </summary>
    private static ConnectionInfo GetConnectionInfo(EmailServerIntegrationSettings info)
    {
        var keyFileUser = PrivateKeyFile(new MemoryStream(Convert.FromBase64String(info.Ssh!.PrivateKeyBase64!)));
        var privateKeyFiles = new[] { keyFileUser };

        var userLogin = info.Ssh.User!;
        var port = info.Ssh.Port;
        var server = info.Ssh.Server!;

        var authenticationMethods =
            new List<AuthenticationMethod>
            {
                new PasswordAuthenticationMethod(userLogin, string.Empty),
                new PrivateKeyAuthenticationMethod(userLogin, privateKeyFiles)
            };

        return new ConnectionInfo(server, port, userLogin, authenticationMethods.ToArray());
    }

    private static PrivateKeyFile PrivateKeyFile(Stream stream)
    {
        return new PrivateKeyFile(stream);
    }

    public bool RemoveEmail(string email, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/delete_user.sh {Quote(email)}");
        return ParseResult(result, email);
    }

    /// <summary>
    /// Logs the full stdout at Information level and then decides success; the email argument only
    /// labels the error log entries.
    /// </summary>
    private bool ParseResult(SshCommand result, string email)
    {
        var answer = result.Result;
        if(_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("{ResultResult}", answer);
        // The script's own duplicate message is matched after trimming surrounding whitespace, so a
        // trailing newline still counts as failure.
        if (answer?.Trim() == "Почтовый ящик уже существует")
        {
            _logger.LogError("Email ssh command:{Email}:{ResultResult}", email, answer);
            return false;
        }

        // Any stderr output counts as failure, even when the exit status is zero; a non-zero exit
        // status counts as failure too.
        if (result.ExitStatus != 0 || !string.IsNullOrEmpty(result.Error))
        {
            _logger.LogError("Email ssh command:{Email};{ResultError}", email, result.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Targets the mailbox stored on userEmail and validates its address and the new password
    /// before connecting.
    /// </summary>
    public bool ChangePassword(string password, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        var email = userEmail.Email;
        CheckPassword(email, password);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand(
            $"bash /script/change_password_user.sh {Quote(email)} {Quote(password)}");
        return ParseResult(result, email);
    }

    /// <summary>
    /// The address is checked first, so an invalid email is reported as 52007 even when the
    /// password is also bad. A blank password throws ArgumentNullException from the rule check
    /// instead of producing the 52006 error.
    /// </summary>
    private static void CheckPassword(string email, string password)
    {
        if (!StringHelper.IsValidateEmailIntegration(email))
            throw new ApiException(ApiStatusCode.BadRequest, 52007, "Invalid email for " + email);
        if (!IsValidateSshEmailServerPassword(password))
            throw new ApiException(ApiStatusCode.BadRequest, 52006,
                "Invalid password for " + email + ": " + StringHelper.GetEmailServerPasswordValidationRuleDescription());
    }

    /// <summary>
    /// Neither address is validated here, and a failure is logged under the old address.
    /// </summary>
    public bool ChangeEmail(string email, string newEmail, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result =
            client.RunCommand($"bash /script/change_email.sh {Quote(email)} {Quote(newEmail)}");
        return ParseResult(result, email);
    }

    public bool CreateAlias(string alias, string email, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/create_alias.sh {Quote(alias)} {Quote(email)}");
        return ParseResult(result, email);
    }

    /// <summary>
    /// Failures here and in DeleteAlias are logged under the account's address, not the alias.
    /// </summary>
    public bool ChangeAlias(string alias, string newAlias, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/change_alias.sh {Quote(alias)} {Quote(newAlias)}");
        return ParseResult(result, userEmail.Email!);
    }

    public bool DeleteAlias(string alias, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/delete_alias.sh {Quote(alias)}");
        return ParseResult(result, userEmail.Email!);
    }

    /// <summary>
    /// Throws only when no server is linked; missing or blank JSON, a missing SSH section or a
    /// blank SSH user give false. The key and host are not checked here.
    /// </summary>
    public bool HasIntegrationSetup(Storage.Server.Dal.Emails.Entities.UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        if (userEmail.EmailServer == null)
            throw new InvalidOperationException(
                $"User or Customer does not have email server {userEmail.UserId}");

        var emailServer = _emailServerRepository.Get(userEmail.EmailServer.Id);
        if (string.IsNullOrWhiteSpace(emailServer?.Json)) return false;
        var json = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json!);
        if (json?.Ssh == null) return false;
        if (string.IsNullOrWhiteSpace(json.Ssh?.User)) return false;

        return true;
    }

    /// <summary>
    /// Applies the same checks to a server record directly; a null server returns false instead of
    /// throwing.
    /// </summary>
    public bool HasIntegrationSetup(Storage.Server.Dal.Emails.Entities.EmailServer server)
    {
        if (string.IsNullOrWhiteSpace(server?.Json)) return false;
        var json = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json!);
        if (json?.Ssh == null) return false;
        if (string.IsNullOrWhiteSpace(json.Ssh?.User)) return false;
        return true;
    }

    /// <summary>
    /// Returns Ssh for any argument.
    /// </summary>
    public EmailServerIntegrationType GetIntegrationType(Storage.Server.Dal.Emails.Entities.UserEmail email)
    {
        return EmailServerIntegrationType.Ssh;
    }

    /// <summary>
    /// Returns the customer's domain rows for this server, followed by the server's own Domains
    /// list, and keeps duplicates; the JSON is only checked for being non-blank. For example,
    /// "a.com, b.com c.com" splits into a.com, b.com and c.com.
    /// </summary>
    public IEnumerable<string> GetAllDomains(int count, int offset, string? query, long serverId, int customerId)
    {
        var server = _emailServerRepository.Get(serverId);
        if(string.IsNullOrWhiteSpace(server.Json))
            throw new ApiException(ApiStatusCode.BadRequest, "Json settings is null");

        var domains = _emailDomainsRepository.GetAll(serverId, customerId).Select(x => x.Domain).ToList();
        domains.AddRange(server.Domains.Split(Separator, StringSplitOptions.RemoveEmptyEntries));
        return domains;
    }

    /// <summary>
    /// Returns the values captured after p= in the script output when the command succeeds, and an
    /// empty list when ParseResult reports failure.
    /// </summary>
    public IEnumerable<string> CreateDomain(string domain, UserEmail userEmail)
    {
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/create_domain.sh {Quote(domain)}");
        var output = new List<string>();
        if (ParseResult(result, userEmail.Email!))
        {
            foreach (Match match in _pkeyReg.Matches(result.Result))
            {
                var group = match.Groups["pkey"];
                output.Add(group.Value);
            }
        }

        return output;
    }

    /// <summary>
    /// Runs dig on the mail server and collects only the lines matching _mxReg. The records list is
    /// set to empty before parsing, so it stays empty when the method returns false.
    /// </summary>
    public bool TryGetMXRecords(string domain, UserEmail user, out List<string> records)
    {
        ArgumentNullException.ThrowIfNull(user);
        using var client = new SshClient(GetConnectionInfo(user));
        client.Connect();
        var result = client.RunCommand($"dig MX {Quote(domain)}");
        records = new List<string>();
        if (ParseResult(result, user.Email!))
        {
            foreach (Match match in _mxReg.Matches(result.Result))
            {
                var group = match.Groups["mx"];
                records.Add(group.Value);
            }

            return true;
        }

        return false;
    }

    public bool DeleteDomain(string domain, UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        using var client = new SshClient(GetConnectionInfo(userEmail));
        client.Connect();
        var result = client.RunCommand($"bash /script/delete_domain.sh {Quote(domain)}");
        return ParseResult(result, userEmail.Email!);
    }

    public EmailExistsStatus CheckEmailExists(UserEmail userEmail)
    {
        ArgumentNullException.ThrowIfNull(userEmail);
        // A server without SSH settings reports NotExists instead of throwing, so accounts without
        // integration are treated as free.
        if (!HasIntegrationSetup(userEmail)) return EmailExistsStatus.NotExists;
        if (!StringHelper.IsValidateEmailIntegration(userEmail.Email))
            throw new ApiException(ApiStatusCode.BadRequest, 52007, "Invalid email for " + userEmail.Email);

        using var client = new SshClient(GetConnectionInfo(userEmail));
        // The client is not connected here; CheckEmailExistsStatus connects it when needed.
        return CheckEmailExistsStatus(userEmail, client);
    }

    /// <summary>
    /// Applies only the length and character rules; a blank password throws ArgumentNullException
    /// rather than returning false.
    /// </summary>
    public bool CheckPassword(UserEmail userEmail, string password)
    {
        return IsValidateSshEmailServerPassword(password);
    }

    /// <summary>
    /// Split tokens for the server's Domains text; combined with RemoveEmptyEntries, a comma
    /// followed by spaces leaves no empty names.
    /// </summary>
    private static readonly string[] Separator = { ",", ", ", " " };

    /// <summary>
    /// Maps the check script's output to a status by phrase. Output with none of the phrases gives
    /// None, and a failed command throws the 54017 error.
    /// </summary>
    private EmailExistsStatus CheckEmailExistsStatus(UserEmail user, SshClient client)
    {
        if (!client.IsConnected)
            client.Connect();

        var command = client.RunCommand($"bash /script/check_email.sh {Quote(user.Email)}");
        if (ParseResult(command, user.Email!))
        {
            var answer = command.Result;
            // The negative phrase contains the positive one as a substring, so it must be tested
            // first; otherwise a missing mailbox would read as Exists.
            return answer?.Contains("не существует в базе") == true
                ? EmailExistsStatus.NotExists
                : answer?.Contains("существует в базе") == true
                    ? EmailExistsStatus.Exists
                    : answer?.Contains("указан не верно") == true
                        ? EmailExistsStatus.Invalid
                        : EmailExistsStatus.None;
        }

        throw new ApiException(ApiStatusCode.BadRequest, 54017, "EmailServerError");
    }

    /// <summary>
    /// Wraps the value in single quotes so the shell receives it as one literal word, and null
    /// becomes ''. For O'Brien the result is 'O'"'"'Brien'.
    /// </summary>
    internal static string Quote(string value)
    {
        var quoted = (value ?? string.Empty).Replace(SingleQuote.ToString(), EscapedSingleQuote, StringComparison.Ordinal);
        return SingleQuote + quoted + SingleQuote;
    }

    /// <summary>
    /// Classifies each character by Unicode category, so Cyrillic letters count as upper or lower
    /// case too; any other character must be non-whitespace and in the allowed set. Passw0rd
    /// passes, Passw0rd! fails on the !, and abcdef12 fails for lack of an upper-case letter.
    /// </summary>
    private static bool IsValidateSshEmailServerPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentNullException(password);

        if (password.Length < EmailServerPasswordMinLength || password.Length > EmailServerPasswordMaxLength)
            return false;

        var hasUpper = false;
        var hasLower = false;
        var hasDigit = false;

        foreach (var c in password)
        {
            if (char.IsUpper(c))
            {
                hasUpper = true;
                continue;
            }

            if (char.IsLower(c))
            {
                hasLower = true;
                continue;
            }

            if (char.IsDigit(c))
            {
                hasDigit = true;
                continue;
            }

            if (char.IsWhiteSpace(c))
                return false;

            if (!SshEmailServerPasswordAllowedSpecialChars.Contains(c))
                return false;
        }

        /// новое ограничение: изменение пароля email НЕ возможно если там только
        /// строчные буквы или только цифры
        return hasUpper && hasLower && hasDigit;
    }
}
