using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services;
using UAParser;

namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// Reads who is calling from the request: the client address (behind a proxy the first
    /// X-Forwarded-For entry, else X-Real-IP, else the connection's address), the user agent with
    /// its browser and OS, and the module named in the module header.
    /// </summary>
    public static class FixUserActivityExtension
    {
        private const string ForwardedForHeader = "X-Forwarded-For";
        private const string RealIpHeader = "X-Real-IP";

        private static readonly Parser UserAgentParser = Parser.GetDefault();

        /// <summary>The context of a request, made anew for each call.</summary>
        public static ApiContext GetApiContext(this HttpRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var userAgent = request.Headers.UserAgent.ToString();
            var context = new ApiContext
            {
                Ip = request.GetIp(),
                UserAgent = string.IsNullOrEmpty(userAgent) ? null : userAgent
            };

            if (!string.IsNullOrEmpty(userAgent))
            {
                var clientInfo = UserAgentParser.Parse(userAgent);
                context.Browser = clientInfo.UA.Family;
                context.Os = clientInfo.OS.Family;
            }

            var module = request.Headers[TokenResponseExtension.NameModuleHeader].ToString();
            if (!string.IsNullOrEmpty(module) && Enum.TryParse<Modules>(module, true, out var parsedModule))
            {
                context.Module = parsedModule;
            }

            return context;
        }

        /// <summary>The client's address as text; null when none is known.</summary>
        public static string GetIp(this HttpRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var forwarded = request.Headers[ForwardedForHeader].ToString();
            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                var first = forwarded.Split(',').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
                if (first != null && IPAddress.TryParse(first, out var forwardedAddress))
                {
                    return Normalize(forwardedAddress);
                }
            }

            var realIp = request.Headers[RealIpHeader].ToString().Trim();
            if (realIp.Length > 0 && IPAddress.TryParse(realIp, out var realAddress))
            {
                return Normalize(realAddress);
            }

            var remote = request.HttpContext?.Connection?.RemoteIpAddress;
            return remote == null ? null : Normalize(remote);
        }

        private static string Normalize(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString() : address.ToString();
        }
    }
}
