/*
 * Reports the password rules for mail-server accounts. The SSH and API rule sets are identical,
 * because both are built by the same method with the same precomputed regex.
 */
using System.Text.RegularExpressions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed class MailServerPasswordRulesService : IMailServerPasswordRulesService {
	private const int MinPasswordLength = 8;
	private const int MaxPasswordLength = 22;
	private const string AllowedSpecialCharacters = "#%^*+=?:{}[]\\|/";

	public MailServerPasswordRulesResponse GetRules() {
		var ssh = CreateSshRules();
		var api = CreateApiRules();

		return new MailServerPasswordRulesResponse {
			SshRules = ssh,
			ApiRules = api
		};
	}

	/// <summary>
	/// Built once when the type is initialized. It reads only constants, so its position among the
	/// fields does not matter.
	/// </summary>
	private static readonly string SshValidationRegex = BuildSshValidationRegex();

	private static MailServerPasswordRuleSet CreateSshRules()
		=> CreateCommonMailServerRules();

	private static MailServerPasswordRuleSet CreateApiRules() {
		return CreateApiRulesFromStatic();
	}

	private static MailServerPasswordRuleSet CreateApiRulesFromStatic() => CreateCommonMailServerRules();

	private static MailServerPasswordRuleSet CreateCommonMailServerRules() {
		// The literals 8 and 22 repeat the constants the regex uses. Changing one without the
		// other makes the reported limits disagree with the pattern.
		return new MailServerPasswordRuleSet {
			MinLength = 8,
			MaxLength = 22,
			ForbidWhitespace = true,
			RequireUppercase = true,
			RequireLowercase = true,
			RequireDigit = true,
			AllowedSpecialCharacters = AllowedSpecialCharacters,
			ForbiddenSpecialCharacters = null,
			Regex = SshValidationRegex
		};
	}

	private static string BuildSshValidationRegex() {
		// Regex.Escape does not escape ']', so it is escaped by hand to keep it from closing the
		// character class.
		var escapedSpecials = Regex.Escape(AllowedSpecialCharacters).Replace("]", "\\]");
		// The first lookahead requires 8 to 22 non-whitespace characters across the whole string.
		// The next three each require an uppercase letter, a lowercase letter and a digit. The
		// character class limits every character to letters, digits and the allowed specials.
		// Example: "Abcdef1#" passes, while "abcdef1#" fails for lacking an uppercase letter.
		return
			$"^(?=\\S{{{MinPasswordLength},{MaxPasswordLength}}}$)(?=.*\\p{{Lu}})(?=.*\\p{{Ll}})(?=.*\\p{{Nd}})[\\p{{Lu}}\\p{{Ll}}\\p{{Nd}}{escapedSpecials}]+$";
	}
}
