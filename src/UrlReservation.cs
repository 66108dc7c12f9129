/*
 * Row model for the URL reservation list, also used for placeholder and error rows.
 */
namespace zSslBindingsEditor;

public class UrlReservation
{
    public UrlReservation(string url, string details, bool isReserved, int? portNumber)
    {
        Port = portNumber;
        Url = url;
        Details = details;
        // Delete is allowed only for reserved entries with a port.
        CanDelete = isReserved && portNumber.HasValue;
    }

    public int? Port { get; }
    public string Url { get; }
    public string Details { get; }
    public bool CanDelete { get; }

    public string PortText => Port?.ToString() ?? "";
}
