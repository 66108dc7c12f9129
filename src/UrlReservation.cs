namespace zSslBindingsEditor;

public class UrlReservation
{
    public UrlReservation(string port, string url, bool isReserved, int? portNumber)
    {
        Port = port;
        Url = url;
        // Only a reserved entry with a known port number offers a delete button; placeholder and
        // error rows pass false and null so they never do.
        CanDelete = isReserved && portNumber.HasValue;
    }

    public string Port { get; }
    public string Url { get; }
    public string Details { get; init; } = "";
    public bool CanDelete { get; }
}
