namespace zSslBindingsEditor;

/// <summary>
/// Choice made in the port dialog: a listed port, or a new endpoint typed by hand.
/// </summary>
public sealed class CertificatePortDialogResult
{
    public bool AddNew { get; init; }
    public ReservationPortInfo? Port { get; init; }
}
