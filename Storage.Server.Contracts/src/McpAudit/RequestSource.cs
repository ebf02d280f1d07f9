namespace Storage.Server.Contracts.McpAudit
{
    /// <summary>
    /// Происхождение запроса.
    /// </summary>
    public enum RequestSource
    {
        /// <summary>Не определено (старые записи, browser, mobile)</summary>
        Unknown = 0,

        /// <summary>Запрос от MCP-сервера</summary>
        Mcp = 1
    }

    /// <summary>Константы HTTP-заголовка происхождения запроса.</summary>
    public static class RequestSourceHeader
    {
        /// <summary>Имя заголовка.</summary>
        public const string Name = "X-Request-Source";

        /// <summary>Значение заголовка, идентифицирующее MCP-запрос.</summary>
        public const string McpValue = "MCP";
    }
}
