/*
 * Checks the initial load: three bindings are sorted by port with the non-numeric one last, each
 * shows whether something is listening on its port, and the selected row survives a refresh. A
 * real TcpListener on a free loopback port supplies the one port that reads as listening.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;

namespace zSslBindingsEditor.Tests;

public class ListBindingsTests : WindowTest
{
    [AvaloniaFact]
    public async Task Window_lists_bindings_sorted_by_port_and_keeps_selection_on_refresh()
    {
        // Port 0 makes the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // In the interpolated string, the doubled braces produce a literal {1}.
        Netsh($"http add sslcert ipport=0.0.0.0:{port} certhash=AA appid={{1}}");
        Netsh("http add sslcert ipport=0.0.0.0:1 certhash=BB appid={2}");
        Netsh("http add sslcert hostnameport=example.com:ab certhash=CC appid={3}");

        var window = await OpenAsync();
        // The listener is stopped only after the first load, so the "ANO" below shows what was
        // seen during that load.
        listener.Stop();

        Assert.Equal("Načteno 3 SSL vazeb.", window.StatusText);
        Assert.Equal(new[] { "0.0.0.0:1", $"0.0.0.0:{port}", "example.com:ab" }, window.Bindings.Select(b => b.IpPort));
        Assert.Equal(new[] { "NE", "ANO", "NE" }, window.Bindings.Select(b => b.ListeningInfo));

        window.SelectedBinding = window.Bindings[1];
        await Click(window, "Obnovit");
        await WaitFor(() => window.StatusText.StartsWith("Načteno"));
        // Selection is compared by IpPort, because the refresh rebuilds the rows.
        Assert.Equal($"0.0.0.0:{port}", window.SelectedBinding?.IpPort);
    }
}
