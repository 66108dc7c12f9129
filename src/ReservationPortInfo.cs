/*
 * Immutable display row for one port, turning its reservation and certificate flags into table
 * text.
 */
namespace zSslBindingsEditor;

public sealed class ReservationPortInfo
{
    public int Port { get; init; }
    public bool HasReservation { get; init; }
    public bool HasCertificate { get; init; }

    public string ReservationText => HasReservation ? "ANO" : "NE";
    /// <summary>
    /// With a certificate bound, shows the existing endpoint instead of a yes.
    /// </summary>
    public string CertificateText => HasCertificate ? ExistingIpPort : "NE";
    public string ExistingIpPort { get; init; } = "";
}
