using System.Collections.Generic;

namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Cultures of the texts: short codes as stored on users and customers, and the specific
    /// cultures they stand for.
    /// </summary>
    public static class CultureConst
    {
        public const string Ru = "ru";
        public const string En = "en";
        public const string Th = "th";

        public const string RuRu = "ru-RU";
        public const string EnUs = "en-US";
        public const string ThTh = "th-TH";

        /// <summary>
        /// Culture of a user or text that has none; every table of texts holds it.
        /// </summary>
        public const string Default = Ru;

        /// <summary>
        /// Specific culture used for formatting when none is known.
        /// </summary>
        public const string DefaultCulture = RuRu;

        /// <summary>
        /// Short codes of the cultures the texts are written in.
        /// </summary>
        public static readonly IReadOnlyList<string> Supported = new[] { Ru, En, Th };
    }
}
