/*
 * Main window of an Avalonia editor that lists SSL certificate bindings through NetshHttpService,
 * shows the selected binding's certificate details and the URL reservations of its port, and runs
 * the add, replace and delete workflows. The window is its own DataContext and raises
 * PropertyChanged for SelectedBinding and StatusText, while the three ObservableCollections are
 * cleared and refilled in place so bound views follow. Opening sizes the window, applies saved
 * layout and loads the bindings, and closing saves the layout. Each change made through the
 * service is followed by RefreshBindingsAsync or LoadSelectionDetailsAsync, and failures land in
 * StatusText or in placeholder rows. Dialogs are built in code and hand back their result through
 * ShowDialog.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.ObjectModel;
using System.Linq;

namespace zSslBindingsEditor;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// One service instance serves every netsh query and change, the local machine certificate list
    /// and the certificate detail rows.
    /// </summary>
    private readonly NetshHttpService _netshHttpService = new();
    private SslCertificateBinding? _selectedBinding;
    /// <summary>
    /// Each LoadSelectionDetailsAsync call increments this counter and keeps its own copy. After
    /// the awaited reservation query, results are written only if the copy still matches. A slow
    /// query for an earlier selection therefore cannot overwrite the panel of a newer one.
    /// </summary>
    private int _selectionLoadVersion;
    private string _statusText = "Připraveno.";

    /// <summary>
    /// Refilled by RefreshBindingsAsync with new objects on every reload, so older binding
    /// instances are not reused.
    /// </summary>
    public ObservableCollection<SslCertificateBinding> Bindings { get; } = new();
    /// <summary>
    /// Rebuilt on each selection change by LoadSelectionDetailsAsync.
    /// </summary>
    public ObservableCollection<DetailRow> CertificateDetails { get; } = new();
    /// <summary>
    /// Holds the reservations of the selected port or, after AllReservations_Click, every
    /// reservation. It also holds placeholder rows with CanDelete false for empty and error states.
    /// </summary>
    public ObservableCollection<UrlReservation> UrlReservations { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        // XAML bindings resolve against this window's own properties and collections.
        DataContext = this;
        // Runs once the window is open, so Screens can locate the window's screen. Size comes
        // first, then saved splitter ratios and column widths, and the first binding load comes
        // last.
        Opened += async (_, _) =>
        {
            ConfigureInitialWindowSize();
            ApplySavedUiSettings();
            await RefreshBindingsAsync();
        };
        // Layout is saved on every close, overwriting the previous settings.
        Closing += (_, _) => SaveUiSettings();
    }

    /// <summary>
    /// Hides the inherited Avalonia PropertyChanged event, so the INotifyPropertyChanged event
    /// raised by OnPropertyChanged is the one the CLR property bindings see.
    /// </summary>
    public new event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public SslCertificateBinding? SelectedBinding
    {
        get => _selectedBinding;
        set
        {
            // Setting the current value again returns here, so no reload of details starts.
            if (_selectedBinding == value)
            {
                return;
            }

            _selectedBinding = value;
            OnPropertyChanged();
            // Fire and forget, so selecting a row never blocks; details and reservations are
            // cleared at once and filled when the query completes, unless a newer load started.
            _ = LoadSelectionDetailsAsync(value);
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText == value)
            {
                return;
            }

            _statusText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// RefreshBindingsAsync catches its own exceptions, so this async void handler does not let
    /// failures escape.
    /// </summary>
    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshBindingsAsync();
    }

    private async void NewReservation_Click(object? sender, RoutedEventArgs e)
    {
        // Null means the dialog was cancelled, closed with Escape, or closed from the title bar.
        var input = await ShowNewReservationDialogAsync();
        if (input is null)
        {
            return;
        }

        try
        {
            StatusText = $"Přidávám URL rezervaci {input.Url}...";
            await _netshHttpService.AddUrlReservationAsync(input.Url, input.User);
            StatusText = $"URL rezervace {input.Url} byla přidána.";
            // Reloads the selected binding's reservations, so the new entry shows if it belongs to
            // that port.
            await LoadSelectionDetailsAsync(SelectedBinding);
        }
        catch (Exception ex)
        {
            StatusText = $"Přidání rezervace selhalo: {ex.Message.Trim()}";
        }
    }

    /// <summary>
    /// Replaces the reservation panel with all reservations regardless of port. The next selection
    /// change or reload puts back the per-port list.
    /// </summary>
    private async void AllReservations_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            StatusText = "Načítám všechny URL rezervace...";
            var reservations = await _netshHttpService.GetAllUrlReservationsAsync();
            UrlReservations.Clear();
            foreach (var reservation in reservations)
            {
                UrlReservations.Add(reservation);
            }

            if (UrlReservations.Count == 0)
            {
                // Placeholder row; passing false makes CanDelete false, so its delete button does
                // nothing.
                UrlReservations.Add(new UrlReservation("URL rezervace nebyly nalezeny.", "", false, null));
            }

            // Counts the service result, not the panel, so the placeholder row is not reported:
            // with no reservations the text says 0.
            StatusText = $"Načteno {reservations.Count} URL rezervací.";
        }
        catch (Exception ex)
        {
            UrlReservations.Clear();
            UrlReservations.Add(new UrlReservation("Načtení URL rezervací selhalo", ex.Message.Trim(), false, null));
            StatusText = $"Načtení rezervací selhalo: {ex.Message.Trim()}";
        }
    }

    private async void Certificate_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            AppLog.Info("Certificate workflow started.");
            // ToArray hands the service a snapshot of the current bindings rather than the live
            // collection.
            var ports = await _netshHttpService.GetReservationPortsAsync(Bindings.ToArray());
            AppLog.Info($"Certificate port dialog opening. Ports: {ports.Count}.");
            var dialogResult = await ShowCertificatePortsDialogAsync(ports);
            // Logs one of three outcomes: cancel, add-new, or the chosen port number.
            AppLog.Info($"Certificate port dialog closed. Result: {(dialogResult is null ? "cancel" : dialogResult.AddNew ? "add-new" : $"port {dialogResult.Port?.Port}")}.");
            if (dialogResult is null)
            {
                return;
            }

            if (dialogResult.AddNew)
            {
                // Add-new skips the port list and asks for a free-form IP:port endpoint instead.
                await AddCertificateToManualIpPortAsync(this);
                return;
            }

            if (dialogResult.Port is not null)
            {
                // When the chosen port already has a certificate, its ExistingIpPort lets
                // AddCertificateToPortAsync find that exact binding. Passing null makes it match
                // by port number instead.
                await AddCertificateToPortAsync(dialogResult.Port.Port, dialogResult.Port.HasCertificate ? dialogResult.Port.ExistingIpPort : null, this);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Certificate workflow failed.", ex);
            StatusText = $"Načtení portů s rezervací selhalo: {ex.Message.Trim()}";
        }
    }

    private async void DeleteBinding_Click(object? sender, RoutedEventArgs e)
    {
        // Row buttons carry their binding in Tag; any other sender or Tag is ignored.
        if (sender is not Button { Tag: SslCertificateBinding binding })
        {
            return;
        }

        // False when the user picks No or presses Escape, which leaves the binding untouched.
        if (!await ConfirmDeleteAsync("Smazat SSL vazbu?", $"Opravdu chcete smazat SSL vazbu {binding.IpPort}?"))
        {
            return;
        }

        try
        {
            StatusText = $"Mažu SSL vazbu {binding.IpPort}...";
            await _netshHttpService.DeleteSslCertificateBindingAsync(binding);
            StatusText = $"SSL vazba {binding.IpPort} byla smazána.";
            // Reload so the deleted endpoint disappears and a remaining binding gets selected.
            await RefreshBindingsAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"Mazání selhalo: {ex.Message.Trim()}";
        }
    }

    private async void ReplaceCertificate_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SslCertificateBinding binding })
        {
            return;
        }

        try
        {
            AppLog.Info($"Replace certificate started. ipPort={binding.IpPort}.");
            // Null covers a cancelled dialog, an accept with no row selected, and a failed
            // certificate store read.
            var certificate = await SelectCertificateAsync(this);
            if (certificate is null)
            {
                AppLog.Info("Replace certificate cancelled.");
                return;
            }

            // The O format logs the expiry as a round-trip ISO 8601 timestamp.
            AppLog.Info($"Replace certificate selected. name={certificate.Name}; thumbprint={certificate.Thumbprint}; validTo={certificate.NotAfter:O}");
            StatusText = $"Měním certifikát na {binding.IpPort}...";
            // Delete runs before add; if the add fails, the previous certificate is bound again so
            // the endpoint is not left without one.
            await _netshHttpService.DeleteSslCertificateBindingAsync(binding);
            try
            {
                await _netshHttpService.AddSslCertificateBindingAsync(binding, certificate.Thumbprint);
            }
            catch
            {
                await _netshHttpService.AddSslCertificateBindingAsync(binding, binding.CertificateHash);
                // Rethrows the original add failure, so the outer catch logs and reports it after
                // the old hash is bound again.
                throw;
            }

            StatusText = $"Certifikát na {binding.IpPort} byl vyměněn.";
            await RefreshBindingsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Replace certificate failed.", ex);
            // Reloads even on failure, so the list shows what the endpoint actually has after the
            // partial change.
            await RefreshBindingsAsync();
            StatusText = $"Výměna certifikátu selhala: {ex.Message.Trim()}";
        }
    }

    private async void DeleteReservation_Click(object? sender, RoutedEventArgs e)
    {
        // Placeholder rows and reservations without a port have CanDelete false, so nothing is
        // deleted for them.
        if (sender is not Button { Tag: UrlReservation reservation } || !reservation.CanDelete)
        {
            return;
        }

        if (!await ConfirmDeleteAsync("Smazat URL rezervaci?", $"Opravdu chcete smazat URL rezervaci {reservation.Url}?"))
        {
            return;
        }

        try
        {
            StatusText = $"Mažu URL rezervaci {reservation.Url}...";
            await _netshHttpService.DeleteUrlReservationAsync(reservation.Url);
            StatusText = $"URL rezervace {reservation.Url} byla smazána.";
            // Refreshes only the reservations; the binding list itself is not affected by a
            // reservation change.
            await LoadSelectionDetailsAsync(SelectedBinding);
        }
        catch (Exception ex)
        {
            StatusText = $"Mazání rezervace selhalo: {ex.Message.Trim()}";
        }
    }

    private async System.Threading.Tasks.Task RefreshBindingsAsync()
    {
        try
        {
            StatusText = "Načítám SSL vazby...";
            // Captured before the list is replaced, since the old object will not be in the new
            // list.
            var previousIpPort = SelectedBinding?.IpPort;
            var bindings = await _netshHttpService.GetSslCertificateBindingsAsync();
            Bindings.Clear();
            foreach (var binding in bindings)
            {
                Bindings.Add(binding);
            }

            // Resetting to null first clears the panels and bumps the load version. Any later
            // assignment is then a real change that starts a fresh load.
            SelectedBinding = null;
            if (!string.IsNullOrWhiteSpace(previousIpPort))
            {
                foreach (var binding in Bindings)
                {
                    if (string.Equals(binding.IpPort, previousIpPort, System.StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedBinding = binding;
                        break;
                    }
                }
            }

            // Falls back to the first binding when there was no earlier selection or its endpoint
            // is gone.
            if (SelectedBinding is null && Bindings.Count > 0)
            {
                SelectedBinding = Bindings[0];
            }

            // If the selection was already null, the setter returned early and started no load.
            // The panels, possibly still showing all reservations, are cleared here instead.
            if (Bindings.Count == 0)
            {
                CertificateDetails.Clear();
                UrlReservations.Clear();
            }

            StatusText = $"Načteno {Bindings.Count} SSL vazeb.";
        }
        catch (Exception ex)
        {
            // On failure every panel is emptied, so no stale rows remain next to the error
            // message.
            Bindings.Clear();
            CertificateDetails.Clear();
            UrlReservations.Clear();
            StatusText = $"Načtení selhalo: {ex.Message.Trim()}";
        }
    }

    /// <summary>
    /// Fills the two detail panels for one binding. Both panels are cleared synchronously before
    /// any await, so the view empties at once on each selection change. Certificate details are
    /// added without awaiting. Reservations for the binding's port come from an awaited query and
    /// are applied only if no newer load started. A null binding leaves both panels empty.
    /// </summary>
    private async System.Threading.Tasks.Task LoadSelectionDetailsAsync(SslCertificateBinding? binding)
    {
        // Increments the shared counter and keeps this call's value for the staleness checks
        // below.
        var loadVersion = ++_selectionLoadVersion;
        CertificateDetails.Clear();
        UrlReservations.Clear();

        if (binding is null)
        {
            return;
        }

        foreach (var detail in _netshHttpService.GetCertificateDetails(binding))
        {
            CertificateDetails.Add(detail);
        }

        // Without a parsed port no reservation query is possible, so a single non-deletable
        // explanation row is shown.
        if (binding.Port is null)
        {
            UrlReservations.Add(new UrlReservation("Port nebyl rozpoznán.", "", false, null));
            return;
        }

        try
        {
            var reservations = await _netshHttpService.GetUrlReservationsForPortAsync(binding.Port.Value);
            // A newer selection started its own load meanwhile; this result is dropped and the
            // newer panel is left alone.
            if (loadVersion != _selectionLoadVersion)
            {
                return;
            }

            foreach (var reservation in reservations)
            {
                UrlReservations.Add(reservation);
            }

            // A placeholder naming the port keeps the panel from looking empty without
            // explanation.
            if (UrlReservations.Count == 0)
            {
                UrlReservations.Add(new UrlReservation($"Port {binding.Port.Value}", "Pro tento port nebyla nalezena žádná URL rezervace.", false, null));
            }
        }
        catch (Exception ex)
        {
            // Errors from a stale load are dropped for the same reason as stale results.
            if (loadVersion == _selectionLoadVersion)
            {
                UrlReservations.Add(new UrlReservation("Načtení URL rezervací selhalo", ex.Message.Trim(), false, null));
            }
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Saved size wins only when both width and height were stored, and it is raised to MinWidth
    /// and MinHeight if smaller. Otherwise the window takes 60 percent of the working area's width
    /// and 80 percent of its height. Dividing by scaling converts the pixel working area to layout
    /// units. Example: 2560 by 1400 pixels at scaling 1.25 gives 2048 by 1120 units, so the window
    /// becomes 1228.8 by 896.
    /// </summary>
    private void ConfigureInitialWindowSize()
    {
        var savedSettings = UiSettingsStore.Load();
        if (savedSettings?.WindowWidth is { } savedWidth && savedSettings.WindowHeight is { } savedHeight)
        {
            Width = System.Math.Max(MinWidth, savedWidth);
            Height = System.Math.Max(MinHeight, savedHeight);
            return;
        }

        // Falls back to the primary screen. With no screen at all, the size set in XAML stays.
        var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
        if (screen is null)
        {
            return;
        }

        // A non-positive scaling is treated as 1 so the division stays meaningful.
        var scaling = screen.Scaling <= 0 ? 1 : screen.Scaling;
        Width = System.Math.Max(MinWidth, screen.WorkingArea.Width / scaling * 0.6);
        Height = System.Math.Max(MinHeight, screen.WorkingArea.Height / scaling * 0.8);
    }

    /// <summary>
    /// Reads the settings file again and applies only the values that were stored. The row and
    /// column pairs are the same ones SaveUiSettings measures, so the ratios round-trip.
    /// </summary>
    private void ApplySavedUiSettings()
    {
        var settings = UiSettingsStore.Load();
        if (settings is null)
        {
            return;
        }

        if (settings.TopContentRatio is { } topRatio)
        {
            ApplyGridRatio(MainLayoutGrid.RowDefinitions[1], MainLayoutGrid.RowDefinitions[3], topRatio);
        }

        if (settings.LeftContentRatio is { } leftRatio)
        {
            ApplyGridRatio(TopLayoutGrid.ColumnDefinitions[0], TopLayoutGrid.ColumnDefinitions[2], leftRatio);
        }

        ApplyColumnWidths(BindingsGrid, settings.BindingColumnWidths);
        ApplyColumnWidths(ReservationsGrid, settings.ReservationColumnWidths);
    }

    private void SaveUiSettings()
    {
        // Window size is stored in layout units. Each ratio is null when its pair has no measured
        // size, so it is not restored on the next start.
        var settings = new UiSettings
        {
            WindowWidth = Width,
            WindowHeight = Height,
            TopContentRatio = GetGridRatio(MainLayoutGrid.RowDefinitions[1], MainLayoutGrid.RowDefinitions[3]),
            LeftContentRatio = GetGridRatio(TopLayoutGrid.ColumnDefinitions[0], TopLayoutGrid.ColumnDefinitions[2]),
            BindingColumnWidths = GetColumnWidths(BindingsGrid),
            ReservationColumnWidths = GetColumnWidths(ReservationsGrid)
        };

        UiSettingsStore.Save(settings);
    }

    /// <summary>
    /// Share of the first row in the pair's combined height. Example: 300 and 500 give 0.375. A
    /// zero total gives null instead of dividing by zero.
    /// </summary>
    private static double? GetGridRatio(RowDefinition first, RowDefinition second)
    {
        var total = first.ActualHeight + second.ActualHeight;
        return total > 0 ? first.ActualHeight / total : null;
    }

    /// <summary>
    /// Column version of the same ratio, from actual widths.
    /// </summary>
    private static double? GetGridRatio(ColumnDefinition first, ColumnDefinition second)
    {
        var total = first.ActualWidth + second.ActualWidth;
        return total > 0 ? first.ActualWidth / total : null;
    }

    /// <summary>
    /// Clamps the ratio to 0.15 through 0.85 so neither pane can be restored collapsed. The two
    /// star values always sum to 1. Example: a stored 0.95 becomes stars 0.85 and 0.15.
    /// </summary>
    private static void ApplyGridRatio(RowDefinition first, RowDefinition second, double ratio)
    {
        var clamped = System.Math.Clamp(ratio, 0.15, 0.85);
        first.Height = new GridLength(clamped, GridUnitType.Star);
        second.Height = new GridLength(1 - clamped, GridUnitType.Star);
    }

    /// <summary>
    /// Column version of the same clamped star split.
    /// </summary>
    private static void ApplyGridRatio(ColumnDefinition first, ColumnDefinition second, double ratio)
    {
        var clamped = System.Math.Clamp(ratio, 0.15, 0.85);
        first.Width = new GridLength(clamped, GridUnitType.Star);
        second.Width = new GridLength(1 - clamped, GridUnitType.Star);
    }

    /// <summary>
    /// Template columns are skipped both here and in ApplyColumnWidths, so list positions refer to
    /// the same non-template columns. A column not yet measured falls back to its declared width,
    /// and zero or negative widths are dropped.
    /// </summary>
    private static System.Collections.Generic.List<double> GetColumnWidths(DataGrid grid)
    {
        var columns = grid.Columns.Where(column => column is not DataGridTemplateColumn);
        return columns
            .Select(column => column.ActualWidth > 0 ? column.ActualWidth : column.Width.Value)
            .Where(width => width > 0)
            .ToList();
    }

    /// <summary>
    /// Applies stored widths in order as fixed pixel widths, up to the shorter of the two lists.
    /// Non-positive entries leave their column as is.
    /// </summary>
    private static void ApplyColumnWidths(DataGrid grid, System.Collections.Generic.IReadOnlyList<double> widths)
    {
        var columns = grid.Columns.Where(column => column is not DataGridTemplateColumn).ToArray();
        for (var i = 0; i < columns.Length && i < widths.Count; i++)
        {
            if (widths[i] > 0)
            {
                columns[i].Width = new DataGridLength(widths[i]);
            }
        }
    }

    /// <summary>
    /// Yes/No dialog returning true only for Yes. Escape and any close without a button give false.
    /// It is always shown with the main window as owner.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmDeleteAsync(string title, string message, Window? owner = null)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 180,
            MinWidth = 420,
            MinHeight = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        // Resolves to CloseOnEscape<bool>, so Escape closes with false, the same as No.
        CloseOnEscape(dialog, false);

        dialog.Content = CreateConfirmDialogContent(dialog, message);

        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Message fills the star row and the two buttons sit centred in the auto row beneath. Each
    /// button closes the dialog with its own boolean.
    /// </summary>
    private static Control CreateConfirmDialogContent(Window dialog, string message)
    {
        var cancelButton = new Button
        {
            Content = "Ne",
            MinWidth = 88,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var deleteButton = new Button
        {
            Content = "Ano",
            MinWidth = 88,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        cancelButton.Click += (_, _) => dialog.Close(false);
        deleteButton.Click += (_, _) => dialog.Close(true);

        return new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 8,
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        cancelButton,
                        deleteButton
                    }
                }
            }
        };
    }

    /// <summary>
    /// Both fields are required and trimmed. OK with either one empty keeps the dialog open,
    /// because the result function then returns null. Cancel, Escape or a title-bar close yield
    /// null.
    /// </summary>
    private async System.Threading.Tasks.Task<NewUrlReservationInput?> ShowNewReservationDialogAsync()
    {
        var urlBox = new TextBox { PlaceholderText = "https://+:443/karat" };
        var userBox = new TextBox { PlaceholderText = "DOMAIN\\username" };

        var dialog = new Window
        {
            Title = "Nová rezervace URL",
            Width = 520,
            Height = 165,
            MinWidth = 520,
            MinHeight = 165,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        CloseOnEscape<NewUrlReservationInput?>(dialog, null);

        dialog.Content = CreateFormDialogContent<NewUrlReservationInput?>(
            dialog,
            new (string Label, TextBox Control) []
            {
                ("URL adresa", urlBox),
                ("Uživatel", userBox)
            },
            () =>
            {
                var url = urlBox.Text?.Trim() ?? "";
                var user = userBox.Text?.Trim() ?? "";
                return string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(user)
                    ? null
                    : new NewUrlReservationInput { Url = url, User = user };
            });

        return await dialog.ShowDialog<NewUrlReservationInput?>(this);
    }

    /// <summary>
    /// Port picker with three outcomes: null for close or Escape, a result carrying the selected
    /// row, or a result with AddNew set. The grid shows the given list as is and binds its columns
    /// by property name.
    /// </summary>
    private async System.Threading.Tasks.Task<CertificatePortDialogResult?> ShowCertificatePortsDialogAsync(System.Collections.Generic.IReadOnlyList<ReservationPortInfo> ports)
    {
        var dialog = new Window
        {
            Title = "Seznam portů pro přiřazení certifikátu",
            Width = 620,
            Height = 520,
            MinWidth = 620,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        CloseOnEscape<CertificatePortDialogResult?>(dialog, null);

        var portsGrid = new DataGrid
        {
            ItemsSource = ports,
            AutoGenerateColumns = false,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(12, 0, 12, 0)
        };
        portsGrid.Columns.Add(new DataGridTextColumn { Header = "Port", Binding = new Avalonia.Data.Binding("Port"), Width = new DataGridLength(90) });
        portsGrid.Columns.Add(new DataGridTextColumn { Header = "Rezervace", Binding = new Avalonia.Data.Binding("ReservationText"), Width = new DataGridLength(100) });
        portsGrid.Columns.Add(new DataGridTextColumn { Header = "Existuje certifikát", Binding = new Avalonia.Data.Binding("CertificateText"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Preselects the first port so Add works without clicking a row; an empty list leaves no
        // selection.
        portsGrid.SelectedItem = ports.FirstOrDefault();

        var addButton = new Button
        {
            Content = "Přidej certifikát",
            MinWidth = 120,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        addButton.Click += (_, _) =>
        {
            // With no row selected the button does nothing and the dialog stays open.
            if (portsGrid.SelectedItem is not ReservationPortInfo selectedPort)
            {
                return;
            }

            dialog.Close(new CertificatePortDialogResult { Port = selectedPort });
        };

        var addNewButton = new Button
        {
            Content = "Přidej nový",
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        addNewButton.Click += (_, _) => dialog.Close(new CertificatePortDialogResult { AddNew = true });

        var closeButton = new Button
        {
            Content = "Zavřít",
            MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        closeButton.Click += (_, _) => dialog.Close(null);

        dialog.Content = new Grid
        {
            Margin = new Thickness(0, 12, 0, 12),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                portsGrid,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 8,
                    Margin = new Thickness(12, 12, 12, 0),
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        addButton,
                        addNewButton,
                        closeButton
                    }
                }
            }
        };

        return await dialog.ShowDialog<CertificatePortDialogResult?>(this);
    }

    private async System.Threading.Tasks.Task<bool> AddCertificateToManualIpPortAsync(Window owner)
    {
        var ipPort = await ShowIpPortDialogAsync(owner);
        if (string.IsNullOrWhiteSpace(ipPort))
        {
            return false;
        }

        var existingBinding = Bindings.FirstOrDefault(binding =>
            string.Equals(binding.IpPort, ipPort, System.StringComparison.OrdinalIgnoreCase) ||
            (binding.Port is { } port && TryParsePort(ipPort, out var manualPort) && port == manualPort));
        return await AddCertificateBindingAsync(ipPort, existingBinding, owner);
    }

    private async System.Threading.Tasks.Task<bool> AddCertificateToPortAsync(int port, string? existingIpPort, Window owner)
    {
        var existingBinding = !string.IsNullOrWhiteSpace(existingIpPort)
            ? Bindings.FirstOrDefault(binding => string.Equals(binding.IpPort, existingIpPort, System.StringComparison.OrdinalIgnoreCase))
            : Bindings.FirstOrDefault(binding => binding.Port == port);
        return await AddCertificateBindingAsync(existingBinding?.IpPort ?? $"0.0.0.0:{port}", existingBinding, owner);
    }

    /// <summary>
    /// Steps run in a fixed order: confirm replacement, pick a certificate, delete the old binding,
    /// add the new one, then reload. Cancelling before the delete changes nothing and returns
    /// false. True is returned only after the add succeeded. When a binding is replaced, its own
    /// IpPort is the target endpoint, not the entered text.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> AddCertificateBindingAsync(string ipPort, SslCertificateBinding? existingBinding, Window owner)
    {
        var targetEndpoint = existingBinding?.IpPort ?? ipPort;
        AppLog.Info($"Add certificate binding started. endpoint={targetEndpoint}, existing={existingBinding?.IpPort ?? "none"}, endpointKind={existingBinding?.EndpointKind ?? SslCertificateBinding.IpPortEndpointKind}.");
        // Reuses the Yes/No dialog; No or Escape stops before anything is deleted.
        if (existingBinding is not null &&
            !await ConfirmDeleteAsync("Certifikat už existuje", $"Na portu už je nabindovaný certifikát ({existingBinding.IpPort}). Chcete ho nahradit?", owner))
        {
            return false;
        }

        AppLog.Info("Certificate selection dialog opening.");
        var certificate = await SelectCertificateAsync(owner);
        AppLog.Info($"Certificate selection dialog closed. Selected={certificate?.Thumbprint ?? "none"}.");
        if (certificate is null)
        {
            return false;
        }

        AppLog.Info($"Add certificate selected. name={certificate.Name}; thumbprint={certificate.Thumbprint}; validTo={certificate.NotAfter:O}");

        try
        {
            StatusText = $"Přidávám certifikát na {targetEndpoint}...";
            if (existingBinding is not null)
            {
                await _netshHttpService.DeleteSslCertificateBindingAsync(existingBinding);
            }

            // Hostname-style flag is carried from the replaced binding; a new manual endpoint is
            // always treated as IP:port. If the add fails, the replaced binding is added back.
            try
            {
                await _netshHttpService.AddSslCertificateBindingAsync(targetEndpoint, certificate.Thumbprint, existingBinding?.IsHostnamePort ?? false);
            }
            catch when (existingBinding is not null)
            {
                await _netshHttpService.AddSslCertificateBindingAsync(existingBinding, existingBinding.CertificateHash);
                throw;
            }

            StatusText = $"Certifikát byl přidán na {targetEndpoint}.";
            await RefreshBindingsAsync();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Add certificate binding failed.", ex);
            // Reloads after a failure too, so the list reflects whatever binding ended up on the
            // endpoint.
            await RefreshBindingsAsync();
            StatusText = $"Přidání certifikátu selhalo: {ex.Message.Trim()}";
            return false;
        }
    }

    /// <summary>
    /// Only trims the input and rejects blank text; the format is not checked here. Cancel and
    /// Escape give null.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> ShowIpPortDialogAsync(Window owner)
    {
        var ipPortBox = new TextBox { PlaceholderText = "0.0.0.0:443" };

        var dialog = new Window
        {
            Title = "Nový SSL binding",
            Width = 460,
            Height = 125,
            MinWidth = 460,
            MinHeight = 125,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        CloseOnEscape<string?>(dialog, null);

        dialog.Content = CreateFormDialogContent<string?>(
            dialog,
            new (string Label, TextBox Control) []
            {
                ("IP:port", ipPortBox)
            },
            () =>
            {
                var ipPort = ipPortBox.Text?.Trim() ?? "";
                return string.IsNullOrWhiteSpace(ipPort) ? null : ipPort;
            });

        return await dialog.ShowDialog<string?>(this);
    }

    /// <summary>
    /// Lists local machine certificates with the latest expiry first and preselects that one. A
    /// failed store read is shown in StatusText and returns null, which callers treat like a
    /// cancel. Accept with no selection also closes with null.
    /// </summary>
    private async System.Threading.Tasks.Task<CertificateOption?> SelectCertificateAsync(Window owner)
    {
        System.Collections.Generic.IReadOnlyList<CertificateOption> certificates;
        try
        {
            certificates = _netshHttpService.GetLocalMachineCertificates()
                .OrderByDescending(certificate => certificate.NotAfter)
                .ToArray();
        }
        catch (Exception ex)
        {
            StatusText = $"Načtení certifikátů selhalo: {ex.Message.Trim()}";
            return null;
        }

        var certificatesList = new ListBox
        {
            ItemsSource = certificates,
            SelectedItem = certificates.FirstOrDefault(),
            BorderThickness = new Thickness(0),
            MinHeight = 280,
            ItemTemplate = new FuncDataTemplate<CertificateOption>(
                (certificate, _) => CreateCertificateRow(certificate),
                true)
        };
        AppLog.Info($"Certificate list prepared. Count={certificates.Count}.");

        var dialog = new Window
        {
            Title = "Vyber certifikát",
            Width = 840,
            Height = 520,
            MinWidth = 700,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        CloseOnEscape<CertificateOption?>(dialog, null);

        var acceptButton = new Button
        {
            Content = "Přidej",
            MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var cancelButton = new Button
        {
            Content = "Zrušit",
            MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        acceptButton.Click += (_, _) => dialog.Close(certificatesList.SelectedItem as CertificateOption);
        cancelButton.Click += (_, _) => dialog.Close(null);

        // The header is a separate grid using the same column layout as each row, so its labels
        // line up with the list columns.
        var header = CreateCertificateHeader();
        dialog.Content = new Grid
        {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 8,
            Children =
            {
                new TextBlock { Text = "Local Machine / My" },
                header,
                certificatesList,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 8,
                    [Grid.RowProperty] = 3,
                    Children =
                    {
                        cancelButton,
                        acceptButton
                    }
                }
            }
        };
        // Header and list are placed after construction; the caption TextBlock keeps the default
        // row 0.
        Grid.SetRow(header, 1);
        Grid.SetRow(certificatesList, 2);

        return await dialog.ShowDialog<CertificateOption?>(this);
    }

    /// <summary>
    /// Column titles in semibold, with a small top margin above the list.
    /// </summary>
    private static Grid CreateCertificateHeader()
    {
        var grid = CreateCertificateGrid();
        grid.Margin = new Thickness(0, 4, 0, 0);
        grid.Children.Add(CreateCertificateCell("Platnost od", 0, bold: true));
        grid.Children.Add(CreateCertificateCell("Platnost do", 1, bold: true));
        grid.Children.Add(CreateCertificateCell("Název", 2, bold: true));
        grid.Children.Add(CreateCertificateCell("Vystavil", 3, bold: true));
        return grid;
    }

    /// <summary>
    /// One list row built from the certificate's display strings, with a minimum height of 30.
    /// </summary>
    private static Grid CreateCertificateRow(CertificateOption certificate)
    {
        var grid = CreateCertificateGrid();
        grid.MinHeight = 30;
        grid.Children.Add(CreateCertificateCell(certificate.ValidFrom, 0));
        grid.Children.Add(CreateCertificateCell(certificate.ValidTo, 1));
        grid.Children.Add(CreateCertificateCell(certificate.Name, 2));
        grid.Children.Add(CreateCertificateCell(certificate.Issuer, 3));
        return grid;
    }

    /// <summary>
    /// Shared column layout for header and rows: three fixed widths and a star column taking the
    /// rest.
    /// </summary>
    private static Grid CreateCertificateGrid()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,140,260,*"),
            ColumnSpacing = 10
        };
    }

    /// <summary>
    /// Ellipsis trimming keeps long names and issuers inside their fixed columns.
    /// </summary>
    private static TextBlock CreateCertificateCell(string text, int column, bool bold = false)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = column
        };
    }

    /// <summary>
    /// Builds a label and TextBox form with one auto row per pair, plus Cancel and OK. The passed
    /// TextBoxes are restyled and placed into the grid. OK closes only when getResult returns
    /// non-null, so a null result is how a caller keeps the form open for incomplete input. Cancel
    /// closes with default(T).
    /// </summary>
    private static Control CreateFormDialogContent<T>(Window dialog, System.Collections.Generic.IReadOnlyList<(string Label, TextBox Control)> rows, System.Func<T> getResult)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowSpacing = 8,
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 460
        };

        for (var i = 0; i < rows.Count; i++)
        {
            // One auto-height row per field; rows[i] goes into grid row i.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = rows[i].Label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, i);
            Grid.SetColumn(label, 0);

            Grid.SetRow(rows[i].Control, i);
            Grid.SetColumn(rows[i].Control, 1);
            rows[i].Control.MinWidth = 0;
            rows[i].Control.Height = 32;
            rows[i].Control.HorizontalAlignment = HorizontalAlignment.Left;
            rows[i].Control.VerticalContentAlignment = VerticalAlignment.Center;

            grid.Children.Add(label);
            grid.Children.Add(rows[i].Control);
        }

        var cancelButton = new Button
        {
            Content = "Zrušit",
            MinWidth = 88,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var okButton = new Button
        {
            Content = "OK",
            MinWidth = 88,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        cancelButton.Click += (_, _) => dialog.Close(default(T));
        okButton.Click += (_, _) =>
        {
            var result = getResult();
            if (result is not null)
            {
                dialog.Close(result);
            }
        };

        return new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                grid,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 8,
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        cancelButton,
                        okButton
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds a 14 by 14 icon from a fixed path geometry.
    /// </summary>
    private static PathIcon CreatePlusIcon()
    {
        return new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = Geometry.Parse("M7,1 L9,1 L9,6 L14,6 L14,8 L9,8 L9,13 L7,13 L7,8 L2,8 L2,6 L7,6 Z")
        };
    }

    /// <summary>
    /// Escape closes the dialog without a result, so an awaiting ShowDialog&lt;T&gt; gets
    /// default(T).
    /// </summary>
    private static void CloseOnEscape(Window dialog)
    {
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Marking the key handled stops Escape from reaching other handlers.
                e.Handled = true;
                dialog.Close();
            }
        };
    }

    /// <summary>
    /// The result is captured when the handler is attached, and Escape always closes with that
    /// value.
    /// </summary>
    private static void CloseOnEscape<T>(Window dialog, T result)
    {
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                dialog.Close(result);
            }
        };
    }

    /// <summary>
    /// When a separate parent window is given, it is disabled while the dialog is shown. Afterwards
    /// it gets back its earlier enabled state and is activated again. An exception from the dialog
    /// returns defaultValue. The dialog itself is always owned by the main window.
    /// </summary>
    private async System.Threading.Tasks.Task<T> ShowDialogWithDisabledParentAsync<T>(Window dialog, Window? parent, T defaultValue)
    {
        if (parent is null || ReferenceEquals(parent, this))
        {
            return await dialog.ShowDialog<T>(this);
        }

        var wasEnabled = parent.IsEnabled;
        parent.IsEnabled = false;
        try
        {
            return await dialog.ShowDialog<T>(this);
        }
        catch
        {
            return defaultValue;
        }
        finally
        {
            parent.IsEnabled = wasEnabled;
            parent.Activate();
        }
    }

    private static bool TryParsePort(string ipPort, out int port)
    {
        port = 0;
        var lastSeparator = ipPort.LastIndexOf(':');
        return lastSeparator >= 0 && int.TryParse(ipPort[(lastSeparator + 1)..], out port);
    }
}
