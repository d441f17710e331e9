using System.Net;

namespace GALLANIX.Desktop.Net;

/// <summary>
/// The proxy the desktop app's outbound HTTP goes through.
///
/// A saved manual server answers every request; with none saved, a configured address
/// does; with neither, the OS's default proxy is consulted for the request's own URL.
///
/// Read per request, not captured at construction, because the saved answer can change
/// while the app stays up.
/// </summary>
public sealed class DesktopProxy : IWebProxy
{
    /// <summary>The shared instance that every handler from <see cref="CreateHandler"/> uses.</summary>
    public static DesktopProxy Instance { get; } = new();

    private readonly string _path;

    /// <summary>
    /// A proxy address as configured rather than saved. The saved file outranks it; it
    /// outranks the OS default.
    /// </summary>
    public string? ConfiguredAddress { get; set; }

    /// <param name="path">Where the saved answer lives; null is the engineer's profile.</param>
    public DesktopProxy(string? path = null)
    {
        // This is the same folder the install identity files use.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClearVisibility", "proxy.txt");
    }

    /// <summary>A handler whose requests go through <see cref="Instance"/>.</summary>
    public static HttpMessageHandler CreateHandler() =>
        new SocketsHttpHandler { Proxy = Instance, UseProxy = true };

    /// <summary>The proxy this machine goes through, one URL; null is a direct connection.</summary>
    public Uri? ReadSaved()
    {
        try
        {
            // The saved text goes through TryNormalise, so a hand-edited or garbled file reads as
            // null and does not throw. An empty or invalid file does not force a direct
            // connection: Address then falls through to ConfiguredAddress.
            return File.Exists(_path)
                && TryNormalise(File.ReadAllText(_path).Trim(), null, out var address, out _)
                    ? address
                    : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Store the saved answer. Null clears it.</summary>
    public void Save(Uri? address)
    {
        // Clearing hands the decision back to ConfiguredAddress, and after that to the OS default.
        if (address is null)
        {
            if (File.Exists(_path))
                File.Delete(_path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, address.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// One address from two fields: the server as typed, with or without a scheme, and a
    /// port which, when given, replaces any port in the server text. An empty port leaves
    /// the server's own port; an empty server is a direct connection.
    /// </summary>
    public static bool TryNormalise(string? server, string? port, out Uri? address, out string error)
    {
        address = null;
        error = "";

        // Null and whitespace both count as empty. The result is success with a null address.
        server = (server ?? "").Trim();
        port = (port ?? "").Trim();
        if (server.Length == 0)
            return true;

        var raw = server.Contains("://", StringComparison.Ordinal) ? server : "http://" + server;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Host.Length == 0)
        {
            error = $"The proxy server \"{server}\" is not a server name or address.";
            return false;
        }

        // The address is rebuilt from scheme, host and port alone, which drops user info, path and
        // query. With no typed port, uri.Port is the scheme default, 80 or 443.
        var builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port);
        if (port.Length > 0)
        {
            if (!int.TryParse(port, out var portNumber) || portNumber < 1 || portNumber > 65535)
            {
                error = $"The proxy port \"{port}\" is not a number from 1 to 65535.";
                return false;
            }
            builder.Port = portNumber;
        }

        address = builder.Uri;
        return true;
    }

    /// <summary>
    /// Address rereads the saved file on every call. The OS default proxy is asked only when
    /// nothing is saved or configured.
    /// </summary>
    public Uri? GetProxy(Uri? destination) => Address ?? HttpClient.DefaultProxy.GetProxy(destination);

    /// <summary>
    /// With an explicit proxy, only loopback destinations go direct. Otherwise the OS bypass list
    /// decides.
    /// </summary>
    public bool IsBypassed(Uri host) =>
        Address is not null
            ? host.IsLoopback
            : HttpClient.DefaultProxy.IsBypassed(host);

    // IWebProxy requires a setter; the default credentials are always the ones used, which
    // is what integrated proxy authentication needs.
    public ICredentials Credentials
    {
        get => CredentialCache.DefaultCredentials;
        set { }
    }

    /// <summary>The proxy a request should use right now; null is a direct connection.</summary>
    public Uri? Address => ReadSaved() ?? (TryNormalise(ConfiguredAddress, null, out var configured, out _)
        ? configured
        : null);
}
