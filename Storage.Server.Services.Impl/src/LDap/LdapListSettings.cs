/*
 * Reads LDAP connection entries from the children of the configuration section once, in the
 * constructor, and keeps them in List. A child is kept only when it has a non-empty endPoint and a
 * type that parses as LdapType, and other children are skipped silently. List is always created,
 * so it is empty rather than null when nothing qualifies.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Configuration;

using Bsa.Msa.Common.Settings;

namespace Storage.Server.Services.Impl.LDap
{
    public class LdapListSettings : SettingsBase, Storage.Server.Services.LDap.ILdapListSettings
    {
        public List<Storage.Server.Services.LDap.LdapSettings> List { get; private set; }

        public bool IsActive { get; set; }

        protected override string SectionName => "lDapListSettings";

        public LdapListSettings()
        {
            var elem = this.GetElement(true);

            this.List = new List<Storage.Server.Services.LDap.LdapSettings>();

            if (elem != null)
            {
                foreach (var itemSection in elem.GetChildren())
                {
                    // A child with no endPoint is dropped before its other keys are read.
                    var endPoint = itemSection.GetSection("endPoint")?.Value;
                    if (!String.IsNullOrEmpty(endPoint))
                    {
                        var user = itemSection.GetSection("user")?.Value;
                        var password = itemSection.GetSection("password")?.Value;
                        var loginPostfix = itemSection.GetSection("loginPostfix")?.Value;
                        var typeSection = itemSection.GetSection("type")?.Value;

                        Storage.Server.Services.LDap.LdapType type;
                        // Enum.TryParse is case-sensitive and also accepts numeric strings. A
                        // missing or unknown type returns false, so the whole entry is skipped.
                        if (Enum.TryParse(typeSection, out type))
                        {
                            this.List.Add(new Storage.Server.Services.LDap.LdapSettings(endPoint, user, password, type, loginPostfix));
                            // Set only when an entry is added, so after construction it stays
                            // false if the section is absent or every child was skipped.
                            this.IsActive = true;
                        }
                    }
                }
            }
        }
    }
}
