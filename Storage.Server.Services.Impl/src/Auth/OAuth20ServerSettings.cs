/*
 * Reads OAuth 2.0 server settings from configuration once, in the constructor, and exposes them as
 * read-only properties. String values are copied as they are, and the two token expirations fall
 * back to fixed defaults when they are missing or not integers.
 */
namespace Storage.Server.Services.Impl.Auth;

using System;
using Microsoft.Extensions.Configuration;
using Bsa.Msa.Common.Settings;

public sealed class OAuth20ServerSettings : SettingsBase, IOAuth20ServerSettings
{
    public OAuth20ServerSettings() : base()
    {
        IConfigurationSection configurationSection = this.GetElement(true);

        // When the section is absent, every property keeps its type default: strings stay null and
        // both expirations stay 0, not the fallbacks below.
        if (configurationSection is null)
        {
            return;
        }

        this.SigningCertificatePassword = configurationSection.GetSection("SigningCertificatePassword").Value;
        this.SigningCertificateFile = configurationSection.GetSection("SigningCertificateFile").Value;

        // A missing or non-numeric value gives 24. For example, "abc" yields 24, while "0" yields
        // 0.
        if (Int32.TryParse(configurationSection.GetSection("AccessTokenExpiration").Value, out Int32 value))
        {
            this.AccessTokenExpiration = value;
        }
        else
        {
            this.AccessTokenExpiration = 24;
        }

        if (Int32.TryParse(configurationSection.GetSection("RefreshTokenExpiration").Value, out value))
        {
            this.RefreshTokenExpiration = value;
        }
        else
        {
            // The fallback is 24 * 30 = 720, computed when the value is missing or unparsable.
            this.RefreshTokenExpiration = 24 * 30;
        }

        this.CertPath = configurationSection.GetSection("CertPath").Value;
        this.KeyPath = configurationSection.GetSection("KeyPath").Value;
    }

    public String SigningCertificatePassword { get; private set; }

    public String SigningCertificateFile { get; private set; }

    public Int32 AccessTokenExpiration { get; private set; }

    public Int32 RefreshTokenExpiration { get; private set; }

    public String CertPath { get; private set; }

    public String KeyPath { get; private set; }

    protected override String SectionName => "OAuth20";
}
