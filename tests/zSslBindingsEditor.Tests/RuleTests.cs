/*
 * Tests the parsing rules of NetshHttpService directly, without a window: the sslcert blocks, the
 * ports taken from reservation URLs, and the combined per-port list. The last test seeds
 * ui-settings.json with extreme split ratios and checks that the window clamps them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace zSslBindingsEditor.Tests;

public class RuleTests : WindowTest
{
    [Fact]
    public async Task Netsh_keys_match_in_any_spacing_and_case_and_a_block_without_endpoint_is_dropped()
    {
        // The fake output puts a hash before any endpoint line and writes its keys in mixed case
        // and spacing. A new endpoint line starts a new binding.
        FakeNetsh("""
            #!/bin/sh
            cat <<'EOF'
                Certificate Hash : orphan
                ip:PORT : 0.0.0.0:443
                CERTIFICATEHASH : aa
                application id : {1}
                HostName:port : example.com:8443
                Certificate Store Name : My
            EOF
            """);

        var bindings = await new NetshHttpService().GetSslCertificateBindingsAsync();

        // The orphan hash is dropped. Fields a block does not contain stay empty, which is why the
        // first binding has no store name and the second has no hash or application id.
        Assert.Equal(
            new[] { "IP:port 0.0.0.0:443 aa {1} ", "Hostname:port example.com:8443   My" },
            bindings.Select(b => $"{b.EndpointKind} {b.IpPort} {b.CertificateHash} {b.ApplicationId} {b.CertificateStoreName}"));
    }

    [Fact]
    public async Task Url_ports_come_from_plus_and_star_hosts_and_the_scheme_default()
    {
        Netsh("http add urlacl url=https://+:8443/a/ user=Everyone");
        Netsh("http add urlacl url=http://*:8080/b/ user=Everyone");
        // This URL has no port, so the https default of 443 is used.
        Netsh("http add urlacl url=https://example.com/c/ user=Everyone");

        var reservations = await new NetshHttpService().GetAllUrlReservationsAsync();

        // The result is ordered by port, not by the order the reservations were added.
        Assert.Equal(new int?[] { 443, 8080, 8443 }, reservations.Select(reservation => reservation.Port));
    }

    [Fact]
    public async Task Port_list_reports_the_first_binding_of_a_port_and_drops_urls_without_port()
    {
        Netsh("http add urlacl url=https://+:8443/a/ user=Everyone");
        // This URL has no port, so it produces no row.
        Netsh("http add urlacl url=nourl user=Everyone");
        var bindings = new[] { new SslCertificateBinding { IpPort = "0.0.0.0:9443" }, new SslCertificateBinding { IpPort = "127.0.0.1:9443" } };

        var ports = await new NetshHttpService().GetReservationPortsAsync(bindings);

        Assert.Equal(
            new[] { "8443 ANO NE", "9443 NE 0.0.0.0:9443" },
            ports.Select(port => $"{port.Port} {port.ReservationText} {port.CertificateText}"));
    }

    [AvaloniaFact]
    public async Task Saved_split_ratios_are_clamped_to_keep_each_pane_visible()
    {
        // XDG_CONFIG_HOME points at Folder, so on this platform the app's settings path lands
        // inside it.
        Directory.CreateDirectory(Path.Combine(Folder, "MELTETIX", "zSslBindingsEditor"));
        File.WriteAllText(
            Path.Combine(Folder, "MELTETIX", "zSslBindingsEditor", "ui-settings.json"),
            """{ "TopContentRatio": 0.95, "LeftContentRatio": 0.05 }""");

        var window = await OpenAsync();

        // 0.95 is clamped down to 0.85, and 0.05 is clamped up to 0.15.
        Assert.Equal(0.85, window.FindControl<Grid>("MainLayoutGrid")!.RowDefinitions[1].Height.Value, 3);
        Assert.Equal(0.15, window.FindControl<Grid>("TopLayoutGrid")!.ColumnDefinitions[0].Width.Value, 3);
    }
}
