namespace zSslBindingsEditor;

/// <summary>
/// One certificate of the store as the certificate picker lists it.
/// </summary>
public sealed class CertificateOption
{
    public string DisplayName { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Issuer { get; init; } = "";
    public DateTime NotBefore { get; init; }
    public DateTime NotAfter { get; init; }
    public string Thumbprint { get; init; } = "";

    public string Name => string.IsNullOrEmpty(DisplayName) ? Subject : DisplayName;
    public string ValidFrom => $"{NotBefore:dd.MM.yyyy HH:mm}";
    public string ValidTo => $"{NotAfter:dd.MM.yyyy HH:mm}";
}
