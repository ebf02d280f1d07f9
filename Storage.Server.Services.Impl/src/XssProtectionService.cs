using System;
using System.Text.RegularExpressions;
using Ganss.Xss;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Impl;

/// <summary>
/// Validates and sanitizes user input against cross-site scripting: script and frame tags, event
/// handler attributes and script URLs. Sanitizing keeps safe formatting HTML (HtmlSanitizer's
/// default tags and attributes) and returns text without markup unchanged.
/// </summary>
public sealed class XssProtectionService : IXssProtectionService
{
    /// <summary>
    /// Markers of script injection: script-capable tags, on* event attributes, script URL schemes
    /// and CSS expressions.
    /// </summary>
    private static readonly Regex XssPattern = new(
        @"<\s*/?\s*(script|iframe|frame|frameset|object|embed|applet|meta|base|link|style|svg|math|form)\b" +
        @"|\bon[a-z]+\s*=" +
        @"|(java|vb|live)script\s*:" +
        @"|data\s*:\s*text/html" +
        @"|expression\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled,
        TimeSpan.FromSeconds(1));

    /// <summary> One configured sanitizer; its Sanitize may be called from several threads. </summary>
    private static readonly HtmlSanitizer Sanitizer = new();

    public ValidationResult Validate(string fieldName, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return new ValidationResult(true);
        }

        bool suspicious;
        try
        {
            suspicious = XssPattern.IsMatch(value);
        }
        catch (RegexMatchTimeoutException)
        {
            // A value too costly to check is not accepted.
            suspicious = true;
        }

        return suspicious
            ? new ValidationResult(false, $"Field {fieldName} contains forbidden HTML or script content")
            : new ValidationResult(true);
    }

    public string Sanitize(string value)
    {
        // Without a tag opening there is no markup to clean; the text stays exactly as given.
        if (string.IsNullOrEmpty(value) || value.IndexOf('<') < 0)
        {
            return value;
        }

        return Sanitizer.Sanitize(value);
    }
}
