/*
 * Checks the certificate picker against a real self-signed certificate that each test adds to the
 * CurrentUser\My store and removes again in Dispose. PickCertificate expects the picker to open
 * with this certificate already selected, then confirms it. FailAddingTheTestCertificate puts a
 * script in front of the netsh stub that rejects only adds with this thumbprint, so failure paths
 * can be driven while every other netsh call still works. HasBinding reads the stub's "show
 * sslcert" output to confirm what actually got bound, independently of what the window displays.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;

namespace zSslBindingsEditor.Tests;

/// <summary>
/// Puts a self-signed certificate into CurrentUser\My for the picker and takes it out again.
/// </summary>
public class CertificateTests : WindowTest
{
    private readonly X509Certificate2 _certificate;

    public CertificateTests()
    {
        // Creates a 2048-bit RSA key, then a self-signed SHA-256 certificate that carries the
        // private key. Its validity starts a day back, so it is already valid when the test runs.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=zssl-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(50));
        // The certificate goes into the same store the picker lists. Dispose removes it before the
        // base class deletes the temp folder.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_certificate);
    }

    public override void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_certificate);
        base.Dispose();
    }

    /// <summary>
    /// Fails unless the picker's single ListBox already has this test's certificate selected, then
    /// clicks the dialog's confirm button.
    /// </summary>
    private async Task PickCertificate(Window window)
    {
        var picker = await Dialog(window, "Vyber certifikát");
        var list = picker.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal(_certificate.Thumbprint, ((CertificateOption)list.SelectedItem!).Thumbprint);
        await Click(picker, "Přidej");
    }

    /// <summary>
    /// netsh refuses to add a binding with the test's certificate, as Windows does for one without a usable private key.
    /// </summary>
    private string FailAddingTheTestCertificate() => FakeNetsh($"""
        #!/bin/sh
        case "$*" in *"add sslcert"*{_certificate.Thumbprint}*) echo "SSL Certificate add failed, Error: 1312"; exit 1;; esac
        exec "{Stubs}/netsh" "$@"
        """);

    private static bool HasBinding(string endpoint, string hash) =>
        Regex.Replace(Netsh("http show sslcert"), @"\s", "").Contains($"{endpoint}CertificateHash:{hash}", StringComparison.OrdinalIgnoreCase);

    [AvaloniaFact]
    public async Task Swap_icon_rebinds_the_same_endpoint_with_the_picked_certificate()
    {
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        Netsh("http add sslcert hostnameport=example.com:443 certhash=BB appid={2}");
        var window = await OpenAsync();

        var failingNetsh = FailAddingTheTestCertificate();
        // Icon buttons are found by their Tag, which is the row object, together with their
        // tooltip text.
        await Click(window, button => button.Tag == window.Bindings[0] && Equals(ToolTip.GetTip(button), "Vyměnit certifikát"));
        await PickCertificate(window);
        await WaitFor(() => window.StatusText.StartsWith("Výměna certifikátu selhala: SSL Certificate add failed"));
        // After the failed swap, the hostname binding must still hold BB, and its application id
        // must still be registered.
        Assert.True(HasBinding("Hostname:port:example.com:443", "BB"));
        Assert.Contains(window.Bindings[0].ApplicationId, Netsh("http show sslcert"));
        File.Delete(failingNetsh);

        // ToArray copies the rows first, because each swap reloads window.Bindings. The endpoint
        // is rebuilt from EndpointKind and IpPort in the same form that "show sslcert" prints.
        foreach (var binding in window.Bindings.ToArray())
        {
            await Click(window, button => button.Tag == binding && Equals(ToolTip.GetTip(button), "Vyměnit certifikát"));
            await PickCertificate(window);
            await WaitFor(() => HasBinding($"{binding.EndpointKind}:{binding.IpPort}", _certificate.Thumbprint));
        }

        // Once real certificates are bound, the detail pane can find the selected binding's
        // certificate in the store and show its subject.
        await WaitFor(() => window.CertificateDetails.Any(row => row.Label == "Subject" && row.Value == "CN=zssl-test"));
    }

    [AvaloniaFact]
    public async Task Port_list_binds_reserved_ports_asks_before_replacing_and_takes_a_typed_endpoint()
    {
        // 7443 has only a binding, 8443 has both a reservation and a binding, and 9443 has only a
        // reservation.
        Netsh("http add urlacl url=https://+:9443/a/ user=Everyone");
        Netsh("http add urlacl url=https://+:8443/b/ user=Everyone");
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        Netsh("http add sslcert ipport=0.0.0.0:7443 certhash=BB appid={2}");
        var window = await OpenAsync();

        await Click(window, "SSL binding (certifikát)");
        var portDialog = await Dialog(window, "Seznam portů pro přiřazení certifikátu");
        var ports = portDialog.GetVisualDescendants().OfType<DataGrid>().Single();
        var rows = ((IEnumerable<ReservationPortInfo>)ports.ItemsSource!).ToArray();
        // Rows are ordered by port and show the reservation flag and the bound endpoint, or "NE"
        // when there is none.
        Assert.Equal(
            new[] { "7443 NE 0.0.0.0:7443", "8443 ANO 0.0.0.0:8443", "9443 ANO NE" },
            rows.Select(row => $"{row.Port} {row.ReservationText} {row.CertificateText}"));
        // The dialog opens with its first row selected.
        Assert.Same(rows[0], ports.SelectedItem);
        ports.SelectedItem = rows[2];
        await Click(portDialog, "Přidej certifikát");
        await PickCertificate(window);
        await WaitFor(() => HasBinding("IP:port:0.0.0.0:9443", _certificate.Thumbprint));
        // The status must report three bindings, which shows that the window reloaded after the
        // add.
        await WaitFor(() => window.StatusText == "Načteno 3 SSL vazeb.");

        await Click(window, "SSL binding (certifikát)");
        portDialog = await Dialog(window, "Seznam portů pro přiřazení certifikátu");
        ports = portDialog.GetVisualDescendants().OfType<DataGrid>().Single();
        ports.SelectedItem = ((IEnumerable<ReservationPortInfo>)ports.ItemsSource!).Single(row => row.Port == 8443);
        await Click(portDialog, "Přidej certifikát");
        // Port 8443 already has a certificate, so the dialog asks before replacing it. Answering
        // "Ne" must leave AA in place.
        await Answer(window, "Certifikat už existuje", "Ne");
        Assert.True(HasBinding("IP:port:0.0.0.0:8443", "AA"));

        var failingNetsh = FailAddingTheTestCertificate();
        await Click(window, "SSL binding (certifikát)");
        portDialog = await Dialog(window, "Seznam portů pro přiřazení certifikátu");
        ports = portDialog.GetVisualDescendants().OfType<DataGrid>().Single();
        ports.SelectedItem = ((IEnumerable<ReservationPortInfo>)ports.ItemsSource!).Single(row => row.Port == 8443);
        await Click(portDialog, "Přidej certifikát");
        // This time the replacement is confirmed, but the add of the new certificate fails. The
        // old AA binding and its application id must survive.
        await Click(await Dialog(window, "Certifikat už existuje"), "Ano");
        await PickCertificate(window);
        await WaitFor(() => window.StatusText.StartsWith("Přidání certifikátu selhalo: SSL Certificate add failed"));
        Assert.True(HasBinding("IP:port:0.0.0.0:8443", "AA"));
        Assert.Contains(window.Bindings.Single(binding => binding.Port == 8443).ApplicationId, Netsh("http show sslcert"));
        File.Delete(failingNetsh);

        await Click(window, "SSL binding (certifikát)");
        await Click(await Dialog(window, "Seznam portů pro přiřazení certifikátu"), "Přidej nový");
        var ipPortDialog = await Dialog(window, "Nový SSL binding");
        // Clicking OK with the endpoint box still empty must keep the dialog open.
        await Click(ipPortDialog, "OK");
        Assert.Contains(ipPortDialog, window.OwnedWindows);
        ipPortDialog.GetVisualDescendants().OfType<TextBox>().Single().Text = "127.0.0.1:6443";
        await Click(ipPortDialog, "OK");
        await PickCertificate(window);
        await WaitFor(() => HasBinding("IP:port:127.0.0.1:6443", _certificate.Thumbprint));
    }
}
