namespace zSslBindingsEditor;

public sealed class UrlReservation
{
    public UrlReservation(string url, string details, bool canDelete = true, int? port = null)
    {
        Url = url;
        Details = details;
        CanDelete = canDelete;
        Port = port;
    }

    public string Url { get; }

    public string Details { get; }

    public bool CanDelete { get; }

    public int? Port { get; }

    /// <summary>
    /// A null port renders as an empty cell, not as zero.
    /// </summary>
    public string PortText => Port?.ToString() ?? "";
}
