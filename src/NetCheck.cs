using System;
using System.Linq;
using System.Net;

namespace FmLlm;

// The allowlist decisions: loopback Host headers and the addresses the feedback link may name.
internal static class NetCheck
{
    public static bool IsLoopbackHostHeader(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim().ToLowerInvariant();
        string name, port;
        if (h.StartsWith("["))
        {
            int end = h.IndexOf(']');
            if (end < 0) return false;
            name = h.Substring(0, end + 1);
            port = h.Substring(end + 1);
        }
        else
        {
            int colon = h.IndexOf(':');
            name = colon < 0 ? h : h.Substring(0, colon);
            port = colon < 0 ? "" : h.Substring(colon);
        }
        bool portOk = port.Length == 0 || (port[0] == ':' && port.Length >= 2 && port.Length <= 6
            && port.Skip(1).All(c => c >= '0' && c <= '9'));
        return portOk && (name == "127.0.0.1" || name == "localhost" || name == "[::1]");
    }

    public static bool FeedbackUrlAllowed(string url, string updateUrl)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        if (u.UserInfo.Length > 0) return false;
        var host = u.Host.ToLowerInvariant();
        if (host == "localhost") return true;
        if ((u.HostNameType == UriHostNameType.IPv4 || u.HostNameType == UriHostNameType.IPv6)
            && IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)) return true;
        return Uri.TryCreate(updateUrl, UriKind.Absolute, out var up) && string.Equals(host, up.Host, StringComparison.OrdinalIgnoreCase);
    }
}
