using System.Collections.Generic;

namespace Storage.Server.Services.Impl.MenuTails
{
    /// <summary>
    /// The per-module setting stored under "{module}|ModuleUrlData": the module tile's titles,
    /// keyed by culture ("ru", "en").
    /// </summary>
    public sealed class ModuleUrlDataContainer
    {
        public Dictionary<string, string> Culture { get; set; }
    }
}
