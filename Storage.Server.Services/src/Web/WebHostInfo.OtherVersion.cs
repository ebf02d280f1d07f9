namespace Storage.Server.Services.Web
{
    /// <summary>
    /// Plain settings holder with path, host, login and password strings and no logic.
    /// </summary>
    public sealed class WebHostInfo
    {

        public string Path { get; set; }
        public string Host { get; set; }
        public string Password { get; set; }
        public string Login { get; set; }

    }
}
