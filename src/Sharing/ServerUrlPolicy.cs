/*
 * Decides which sharing server addresses may be used: https anywhere, plain http only for this
 * machine. ShareClient checks it before every request, and SettingsWindow before saving an address.
 */
namespace BravaNo.Sharing;

public static class ServerUrlPolicy
{
    /// <summary>An absolute https URL, or an http URL whose host is localhost.</summary>
    public static bool IsAllowedServerUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /// <summary>
    /// True when the two addresses name another scheme, host or port; case and a trailing slash
    /// don't count. An address that doesn't parse counts as different.
    /// </summary>
    public static bool IsDifferentServer(string a, string b)
    {
        if (!Uri.TryCreate(a.Trim(), UriKind.Absolute, out var x) || !Uri.TryCreate(b.Trim(), UriKind.Absolute, out var y))
            return true;
        return Uri.Compare(x, y, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0;
    }
}
