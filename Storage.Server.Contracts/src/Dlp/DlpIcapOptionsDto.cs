using System.Collections.Generic;

namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// ICAP part of the stored DLP options: extra headers sent with each request and the extra
    /// servers.
    /// </summary>
    public sealed class DlpIcapOptionsDto
    {
        public Dictionary<string, string> Headers { get; set; }
        public List<IcapServerDto> Servers { get; set; }
    }
}
