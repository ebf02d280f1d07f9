/*
 * Reads the "OAuth20" configuration section into the settings used for token signing and
 * lifetimes. Certificate and PEM-directory values are copied as given, and both lifetimes, in
 * hours, get defaults of 24 and 720 when missing or not an integer. If GetElement returns no
 * section, every property keeps its type default: null strings and zero hours.
 */
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Configuration;

namespace Storage.Server.Services.Impl.Auth
{
      public sealed class OAuth20ServerSettings : SettingsBase, IOAuth20ServerSettings
      {
            protected override string SectionName
            {
                  get
                  {
                        return "OAuth20";
                  }
            }

            public OAuth20ServerSettings()
            {
                  var section = GetElement(true);

                  if (section != null)
                  {
                        SigningCertificatePassword = section.GetSection("SigningCertificatePassword").Value;
                        SigningCertificateFile = section.GetSection("SigningCertificateFile").Value;
                        CertPath = section.GetSection("CertPath").Value;
                        KeyPath = section.GetSection("KeyPath").Value;
                        
                        // For example "8" gives 8 hours, while an empty value or "8h" falls back
                        // to 24.
                        if (int.TryParse(section.GetSection("AccessTokenExpiration").Value, out var hourExpire))
                        {
                              AccessTokenExpiration = hourExpire;
                        }
                        else
                        {
                              AccessTokenExpiration = 24;
                        }

                        // 720 hours is 30 days of refresh validity by default.
                        if (int.TryParse(section.GetSection("RefreshTokenExpiration").Value, out var refreshHourExpire))
                        {
                              RefreshTokenExpiration = refreshHourExpire;
                        }
                        else
                        {
                              RefreshTokenExpiration = 720;
                        }
                  }
            }

            /// <summary>
            /// Used both for the configured certificate file and for the *.crt found in CertPath.
            /// </summary>
            public string SigningCertificatePassword { get; private set; }
            
            public string SigningCertificateFile { get; private set; }
            
            public int AccessTokenExpiration { get; private set; }
            
            public int RefreshTokenExpiration { get; private set; }
            
            public string CertPath { get; private set; }
            
            public string KeyPath { get; private set; }
      }
}
