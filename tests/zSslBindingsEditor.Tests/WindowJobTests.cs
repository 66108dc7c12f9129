/*
 * Drives the main window's day-to-day jobs through the netsh stub. Selecting a binding fills the
 * detail pane and that port's reservations. Reservations can be added, listed and deleted, and
 * bindings deleted. The layout is saved on close and restored by the next window. A failing
 * command is written to the log. Each test seeds netsh state, opens a window, clicks buttons or
 * icons, answers dialogs, and then checks both the window and the stub's own "show" output.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;

namespace zSslBindingsEditor.Tests;

public class WindowJobTests : WindowTest
{
    /// <summary>
    /// Finds a row's icon button by its Tag, which is the row object, and by its tooltip.
    /// </summary>
    private static Task ClickIcon(Window window, object row, string tip) =>
        Click(window, button => button.Tag == row && Equals(ToolTip.GetTip(button), tip));

    [AvaloniaFact]
    public async Task Selecting_a_binding_fills_the_detail_pane_and_its_ports_reservations()
    {
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        Netsh("http add sslcert hostnameport=example.com:web certhash=BB appid={2}");
        Netsh("http add sslcert ipport=0.0.0.0:9443 certhash=CC appid={3}");
        Netsh("http add urlacl url=https://+:8443/a/ user=Everyone");
        Netsh("http add urlacl url=https://+:9443/b/ user=Everyone");
        var window = await OpenAsync();

        await WaitFor(() => window.UrlReservations.Count > 0);
        Assert.Equal(new[] { "https://+:8443/a/" }, window.UrlReservations.Select(row => row.Url));
        var details = window.CertificateDetails.ToDictionary(row => row.Label, row => row.Value);
        // AA is not a thumbprint of any stored certificate, so the detail pane reports that it was
        // not found.
        Assert.Equal("Certifikát nebyl nalezen v LocalMachine ani CurrentUser store. Store Name: MY", details["Certificate"]);
        Assert.Equal("Disabled", details["Negotiate Client Certificate"]);
        Assert.Equal("0.0.0.0:8443", details["IP:port"]);

        window.SelectedBinding = window.Bindings[2];
        await WaitFor(() => window.UrlReservations.Count > 0);
        // example.com:web has no numeric port, so a single explanatory row replaces the
        // reservations.
        Assert.Equal("Port nebyl rozpoznán.", window.UrlReservations.Single().Url);

        // A row picked while the previous row's reservations are still loading shows only its own.
        window.SelectedBinding = window.Bindings[1];
        // Switching twice in a row starts a load for 9443 that is still running when 8443 is
        // chosen.
        window.SelectedBinding = window.Bindings[0];
        await WaitFor(() => window.UrlReservations.Any(row => row.Url == "https://+:8443/a/"));
        // Half a second gives the stale 9443 load time to finish. Only then is it checked that its
        // result did not replace the 8443 list.
        var settled = DateTime.Now.AddSeconds(0.5);
        await WaitFor(() => DateTime.Now > settled);
        Assert.Equal(new[] { "https://+:8443/a/" }, window.UrlReservations.Select(row => row.Url));
    }

    [AvaloniaFact]
    public async Task New_reservation_dialog_adds_the_url_and_reports_a_netsh_failure()
    {
        var window = await OpenAsync();

        // The same URL is added twice. The first add succeeds, and the second is expected to fail
        // and be reported in the status text.
        foreach (var outcome in new[] { "URL rezervace https://+:8443/a/ byla přidána.", "Přidání rezervace selhalo: " })
        {
            await Click(window, "Nová rezervace URL");
            var dialog = await Dialog(window, "Nová rezervace URL");
            var boxes = dialog.GetVisualDescendants().OfType<TextBox>().ToArray();
            boxes[0].Text = "https://+:8443/a/";
            await Click(dialog, "OK");
            // OK with only the URL filled in leaves the dialog open until the user box is also
            // set.
            Assert.Contains(dialog, window.OwnedWindows);
            boxes[1].Text = "Everyone";
            await Click(dialog, "OK");
            await WaitFor(() => window.StatusText.StartsWith(outcome));
        }

        Assert.Contains("Reserved URL            : https://+:8443/a/", Netsh("http show urlacl"));
    }

    [AvaloniaFact]
    public async Task All_reservations_lists_every_reservation_or_the_none_found_row()
    {
        var window = await OpenAsync();
        await Click(window, "Všechny rezervace");
        // With no reservations at all, the list shows a single placeholder row and the count is 0.
        await WaitFor(() => window.StatusText == "Načteno 0 URL rezervací.");
        Assert.Equal("URL rezervace nebyly nalezeny.", window.UrlReservations.Single().Url);

        Netsh("http add urlacl url=https://+:9443/b/ user=Everyone");
        Netsh("http add urlacl url=https://+:8443/a/ user=Everyone");
        await Click(window, "Všechny rezervace");
        await WaitFor(() => window.StatusText == "Načteno 2 URL rezervací.");
        // The reservations were added as 9443 then 8443, but they are listed in URL order.
        Assert.Equal(new[] { "https://+:8443/a/", "https://+:9443/b/" }, window.UrlReservations.Select(row => row.Url));
    }

    [AvaloniaFact]
    public async Task Trash_icon_on_a_reservation_deletes_it_only_after_yes()
    {
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        Netsh("http add urlacl url=https://+:8443/a/ user=Everyone");
        var window = await OpenAsync();
        await WaitFor(() => window.UrlReservations.Count > 0);
        var reservation = window.UrlReservations.Single();

        await ClickIcon(window, reservation, "Smazat rezervaci");
        // Answering "Ne" must leave the reservation in place.
        await Answer(window, "Smazat URL rezervaci?", "Ne");
        Assert.Contains("https://+:8443/a/", Netsh("http show urlacl"));

        await ClickIcon(window, reservation, "Smazat rezervaci");
        await Answer(window, "Smazat URL rezervaci?", "Ano");
        // After the delete, the reservations list shows a "Port 8443" row instead. That row has an
        // icon button, but the button is hidden.
        await WaitFor(() => window.UrlReservations.FirstOrDefault()?.Url == "Port 8443");
        Assert.DoesNotContain("https://+:8443/a/", Netsh("http show urlacl"));
        var placeholderIcon = window.GetVisualDescendants().OfType<Button>().Single(button => button.Tag == window.UrlReservations[0]);
        Assert.False(placeholderIcon.IsVisible);
    }

    [AvaloniaFact]
    public async Task Trash_icon_on_a_binding_deletes_it_by_its_own_endpoint_kind()
    {
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        Netsh("http add sslcert hostnameport=example.com:443 certhash=BB appid={2}");
        var window = await OpenAsync();

        // Always deletes the first row and waits for the reload. The hostname binding can only go
        // away if it is deleted by its own endpoint kind.
        while (window.Bindings.Count > 0)
        {
            var count = window.Bindings.Count;
            await ClickIcon(window, window.Bindings[0], "Smazat SSL binding");
            await Answer(window, "Smazat SSL vazbu?", "Ano");
            await WaitFor(() => window.Bindings.Count < count && window.StatusText.StartsWith("Načteno"));
        }

        Assert.Equal("Načteno 0 SSL vazeb.", window.StatusText);
        Assert.DoesNotContain("example.com", Netsh("http show sslcert"));
    }

    [AvaloniaFact]
    public async Task Closing_saves_the_layout_that_the_next_window_restores()
    {
        var window = await OpenAsync();
        var rows = window.FindControl<Grid>("MainLayoutGrid")!.RowDefinitions;
        // Making rows 1 and 3 equal star heights is saved as a ratio of 0.5, for example 1:1
        // becomes 0.5.
        rows[1].Height = new GridLength(1, GridUnitType.Star);
        rows[3].Height = new GridLength(1, GridUnitType.Star);
        window.FindControl<DataGrid>("BindingsGrid")!.Columns[2].Width = new DataGridLength(222);
        window.Width = 1111;
        // Waits for a layout pass, so the saved values are the applied sizes rather than the
        // requested ones.
        await WaitFor(() => window.Bounds.Width == 1111 && rows[1].ActualHeight == rows[3].ActualHeight);
        window.Close();
        Assert.True(File.Exists(Path.Combine(Folder, "MELTETIX", "zSslBindingsEditor", "ui-settings.json")));

        window = await OpenAsync();
        rows = window.FindControl<Grid>("MainLayoutGrid")!.RowDefinitions;
        Assert.Equal(1111, window.Width);
        Assert.Equal(0.5, rows[1].Height.Value, 3);
        Assert.Equal(222, window.FindControl<DataGrid>("BindingsGrid")!.Columns[2].Width.Value);
    }

    [AvaloniaFact]
    public async Task A_failing_netsh_command_is_logged_with_its_exit_code()
    {
        Netsh("http add sslcert ipport=0.0.0.0:8443 certhash=AA appid={1}");
        var window = await OpenAsync();
        // The binding is removed behind the window's back, so the window's own delete must fail.
        Netsh("http delete sslcert ipport=0.0.0.0:8443");

        await ClickIcon(window, window.Bindings.Single(), "Smazat SSL binding");
        await Answer(window, "Smazat SSL vazbu?", "Ano");
        await WaitFor(() => window.StatusText.StartsWith("Mazání selhalo: "));
        var log = File.ReadAllText(Path.Combine(Folder, "MELTETIX", "zSslBindingsEditor", "zSslBindingsEditor.log"));
        // The log records the quoted endpoint and the exit code of 1, then a separate failure
        // line.
        Assert.Contains("Command finished: netsh http delete sslcert ipport=\"0.0.0.0:8443\"; exitCode=1", log);
        Assert.Contains("Command failed: netsh http delete sslcert", log);
    }
}
