/*
 * Pairs an integer language code with a language name.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public class Language
    {
        public int LanguageCode { get; set; }

        public string LanguageName { get; set; }
    }
}
