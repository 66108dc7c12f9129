/*
 * Holds one parsed SSL certificate binding as an IP:port or hostname:port endpoint, with derived
 * display text and the netsh parameter name.
 */
namespace zSslBindingsEditor;

public sealed class SslCertificateBinding
{
    public const string IpPortEndpointKind = "IP:port";
    public const string HostnamePortEndpointKind = "Hostname:port";

    public string IpPort { get; init; } = "";
    public string EndpointKind { get; init; } = IpPortEndpointKind;

    public bool IsHostnamePort => EndpointKind == HostnamePortEndpointKind;

    /// <summary>
    /// Any kind other than the hostname constant, including an unexpected string, falls back to
    /// ipport.
    /// </summary>
    public string NetshEndpointParameter => IsHostnamePort ? "hostnameport" : "ipport";
    public bool IsPortListening { get; init; }

    public string IsPortListeningText => IsPortListening ? "ANO" : "NE";

    public string ListeningInfo
    {
        get
        {
            if (!IsPortListening)
                return "NE";

            // Gives plain "ANO" when no process name is known, otherwise e.g. "ANO - System".
            return string.IsNullOrWhiteSpace(ListeningProcess)
                ? "ANO"
                : $"ANO - {ListeningProcess}";
        }
    }

    public int? Port
    {
        get
        {
            // Splits at the last colon so "[::]:443" yields 443; no colon or a non-numeric tail
            // such as "host:abc" yields null.
            var index = IpPort.LastIndexOf(':');
            if (index < 0 || !int.TryParse(IpPort[(index + 1)..], out var port))
                return null;

            return port;
        }
    }

    public string CertificateHash { get; init; } = "";
    public string ApplicationId { get; init; } = "";
    public string CertificateStoreName { get; init; } = "";
    public string NegotiateClientCertificate { get; init; } = "";
    public string ListeningProcess { get; init; } = "";
    public IReadOnlyDictionary<string, string> RawValues { get; init; } = new Dictionary<string, string>();
}
