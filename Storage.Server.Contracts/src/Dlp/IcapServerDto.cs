namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// An ICAP server of the DLP scanner: address and the REQMOD/RESPMOD service names it offers.
    /// </summary>
    public sealed class IcapServerDto
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Service for scanning uploads (REQMOD).
        /// </summary>
        public string ReqmodService { get; set; }

        /// <summary>
        /// Service for scanning downloads (RESPMOD).
        /// </summary>
        public string RespmodService { get; set; }
    }
}
