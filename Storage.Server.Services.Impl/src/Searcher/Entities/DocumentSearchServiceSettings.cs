/*
 * Holds the search service endpoint read from the "documentSearchServiceSettings" configuration
 * section. The constructor reads the "host" value right away, so a missing or empty host makes
 * construction throw instead of leaving ApiUrl unset.
 */
using Bsa.Msa.Common.Settings;
using Bsa.Search.Core.Rest;
using Microsoft.Extensions.Configuration;
using System;

namespace Storage.Server.Services.Impl.Searcher.Entities
{
    public sealed class DocumentSearchServiceSettings : SettingsBase, ISearchServiceSettings
    {
        protected override string SectionName => "documentSearchServiceSettings";

        public DocumentSearchServiceSettings()
        {
            var configurationApi = GetElement();
            GetHost(configurationApi);
        }

        private void GetHost(IConfigurationSection section)
        {
            var configurationSection = section.GetSection("host");
            if (configurationSection == null || string.IsNullOrEmpty(configurationSection.Value))
                throw new Exception("Set documentSearchServiceSettings host in configuration.");
            ApiUrl = configurationSection.Value;
        }

        public string ApiUrl { get; private set; }
    }
}
