/*
 * Wraps the Windows netsh http command to list, add and delete SSL certificate bindings and URL
 * reservations, and reads certificate details from the X.509 stores. Every netsh call goes through
 * RunNetshAsync, which starts the process, collects its output and throws on a non-zero exit code.
 * The text output of the show commands is split into "key : value" lines and grouped into records,
 * each one starting at an endpoint line or a Reserved URL line. Listed bindings are then marked
 * with whether an active TCP listener uses their port, and reservations and bindings can be merged
 * into one summary per port. The class holds no instance state, and the compiled port regex is its
 * only shared field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace zSslBindingsEditor;

public sealed class NetshHttpService
{
    private static readonly Regex PortRegex = new(@"^(?<prefix>.+):(?<port>\d+)(?<suffix>/.*)?$", RegexOptions.Compiled);

    /// <summary>
    /// Runs "show sslcert", parses the output into bindings, marks each binding's listening state
    /// and returns them sorted.
    /// </summary>
    public async Task<IReadOnlyList<SslCertificateBinding>> GetSslCertificateBindingsAsync()
    {
        var output = await RunNetshAsync("http show sslcert");
        var bindings = ParseSslCertificateBindings(output);
        // Bindings with no port map to int.MaxValue so they sort last; ties are ordered by
        // endpoint text, ignoring case.
        return AddListeningState(bindings)
            .OrderBy(binding => binding.Port ?? int.MaxValue)
            .ThenBy(binding => binding.IpPort, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Always sends the ipport key, so a hostname-port binding must be deleted through the binding
    /// overload instead.
    /// </summary>
    public Task DeleteSslCertificateBindingAsync(string ipPort) =>
        RunNetshAsync($"http delete sslcert ipport={QuoteNetshValue(ipPort)}");

    /// <summary>
    /// Uses the binding's own NetshEndpointParameter as the key name, followed by its quoted
    /// endpoint.
    /// </summary>
    public Task DeleteSslCertificateBindingAsync(SslCertificateBinding binding) =>
        RunNetshAsync($"http delete sslcert {binding.NetshEndpointParameter}={QuoteNetshValue(binding.IpPort)}");

    public Task DeleteUrlReservationAsync(string url) =>
        RunNetshAsync($"http delete urlacl url={QuoteNetshValue(url)}");

    public Task AddUrlReservationAsync(string url, string user) =>
        RunNetshAsync($"http add urlacl url={QuoteNetshValue(url)} user={QuoteNetshValue(user)}");

    /// <summary>
    /// Treats the endpoint as an IP:port binding by passing hostnamePort as false.
    /// </summary>
    public Task AddSslCertificateBindingAsync(string ipPort, string certificateHash) =>
        AddSslCertificateBindingAsync(ipPort, certificateHash, hostnamePort: false);

    public Task AddSslCertificateBindingAsync(SslCertificateBinding binding, string certificateHash) =>
        AddSslCertificateBindingAsync(binding.IpPort, certificateHash, binding.IsHostnamePort);

    /// <summary>
    /// The endpoint and the normalized hash are both quoted; the hash has its spaces removed and is
    /// upper-cased before it is sent.
    /// </summary>
    public Task AddSslCertificateBindingAsync(string endpoint, string certificateHash, bool hostnamePort)
    {
        var normalizedHash = NormalizeThumbprint(certificateHash);
        // A fresh GUID is made on every call, so re-adding a binding never reuses the app id it
        // had before.
        var appId = Guid.NewGuid();
        var endpointName = hostnamePort ? "hostnameport" : "ipport";
        // The triple braces in the interpolated string emit literal braces around the GUID, as in
        // appid={guid}. Client certificate negotiation is always turned off.
        return RunNetshAsync(
            $"http add sslcert {endpointName}={QuoteNetshValue(endpoint)} " +
            $"certhash={QuoteNetshValue(normalizedHash)} appid={{{appId}}} clientcertnegotiation=disable");
    }

    /// <summary>
    /// Keeps only the reservations whose URL resolves to the given port; URLs whose port can't be
    /// parsed are dropped.
    /// </summary>
    public async Task<IReadOnlyList<UrlReservation>> GetUrlReservationsForPortAsync(int port)
    {
        var output = await RunNetshAsync("http show urlacl");
        return ParseUrlReservations(output)
            .Where(reservation => UrlMatchesPort(reservation.Url, port))
            .OrderBy(reservation => reservation.Port ?? int.MaxValue)
            .ThenBy(reservation => reservation.Url, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<IReadOnlyList<UrlReservation>> GetAllUrlReservationsAsync()
    {
        var output = await RunNetshAsync("http show urlacl");
        return ParseUrlReservations(output)
            .OrderBy(reservation => reservation.Port ?? int.MaxValue)
            .ThenBy(reservation => reservation.Url, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Builds one row per port that has a URL reservation, an SSL binding or both. For example,
    /// reservation ports {80, 8443} and binding ports {443, 8443} give the rows 80 (reservation
    /// only), 443 (certificate only) and 8443 (both).
    /// </summary>
    public async Task<IReadOnlyList<ReservationPortInfo>> GetReservationPortsAsync(
        IReadOnlyList<SslCertificateBinding> bindings)
    {
        var reservations = await GetAllUrlReservationsAsync();
        // Reservation URLs with no parseable port are discarded, so they add no row.
        var reservationPorts = reservations
            .Select(reservation => TryGetUrlPort(reservation.Url, out var urlPort) ? urlPort : (int?)null)
            .Where(port => port.HasValue)
            .Select(port => port!.Value)
            .ToHashSet();

        var certificatePorts = bindings
            .Where(binding => binding.Port.HasValue)
            .Select(binding => binding.Port!.Value);

        return reservationPorts
            .Concat(certificatePorts)
            .Distinct()
            .Order()
            .Select(port =>
            {
                // When several bindings share a port, only the first one found fills
                // HasCertificate and ExistingIpPort.
                var existingBinding = bindings.FirstOrDefault(item => item.Port == port);
                return new ReservationPortInfo
                {
                    Port = port,
                    HasReservation = reservationPorts.Contains(port),
                    HasCertificate = existingBinding is not null,
                    ExistingIpPort = existingBinding?.IpPort ?? ""
                };
            })
            .ToArray();
    }

    public IReadOnlyList<CertificateOption> GetLocalMachineCertificates()
    {
        // Reads the LocalMachine personal store on Windows and the CurrentUser one elsewhere; the
        // store is opened read-only.
        using var store = new X509Store(StoreName.My, OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        // The certificate that expires last comes first.
        return store.Certificates
            .OfType<X509Certificate2>()
            .OrderByDescending(certificate => certificate.NotAfter)
            .Select(certificate => new CertificateOption
            {
                DisplayName = certificate.FriendlyName,
                Subject = certificate.Subject,
                Issuer = certificate.Issuer,
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter,
                Thumbprint = certificate.Thumbprint
            })
            .ToArray();
    }

    public IReadOnlyList<DetailRow> GetCertificateDetails(SslCertificateBinding binding)
    {
        var details = new List<DetailRow>();
        // A null result means the hash was blank or no matching certificate was found in either
        // store location; every certificate-based row then becomes an empty string.
        var certificate = FindCertificate(binding.CertificateStoreName, binding.CertificateHash);

        details.Add(new DetailRow("Friendly Name", certificate?.FriendlyName ?? ""));
        details.Add(new DetailRow("Issuer", certificate?.Issuer ?? ""));
        details.Add(new DetailRow("Subject", certificate?.Subject ?? ""));
        details.Add(new DetailRow("Alternative Name", certificate is null ? "" : GetSubjectAlternativeName(certificate)));
        details.Add(new DetailRow("Valid from", certificate is null ? "" : $"{certificate.NotBefore:dd.MM.yyyy HH:mm}"));
        details.Add(new DetailRow("Valid to", certificate is null ? "" : $"{certificate.NotAfter:dd.MM.yyyy HH:mm}"));
        details.Add(new DetailRow(
            "Has Private Key",
            certificate is null ? "" : certificate.HasPrivateKey ? "Yes" : "No"));
        details.Add(new DetailRow("Hash", binding.CertificateHash));
        details.Add(new DetailRow("App ID", binding.ApplicationId));
        details.Add(new DetailRow("Serial Number", certificate?.SerialNumber ?? ""));
        // When no certificate is found, the thumbprint row falls back to the hash that netsh
        // reported.
        details.Add(new DetailRow("Thumbprint", certificate?.Thumbprint ?? binding.CertificateHash));

        // In the not-found branch a message row names the store, the remaining netsh values are
        // appended, and the method returns early, before the algorithm and extension rows.
        if (certificate is null)
        {
            details.Add(new DetailRow(
                "Certificate",
                "Certifikát nebyl nalezen v LocalMachine ani CurrentUser store. Store Name: " + binding.CertificateStoreName));
            AddRemainingNetshValues(details, binding);
            return details;
        }

        details.Add(new DetailRow("Signature Algorithm", certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value ?? ""));
        details.Add(new DetailRow("Public Key", certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value ?? ""));

        AddRemainingNetshValues(details, binding);

        // Each certificate extension becomes its own row, labelled with its friendly OID name or
        // its dotted value and formatted on multiple lines.
        foreach (var extension in certificate.Extensions)
        {
            details.Add(new DetailRow(
                "Extension: " + (extension.Oid?.FriendlyName ?? extension.Oid?.Value),
                extension.Format(multiLine: true)));
        }

        return details;
    }

    private static string GetSubjectAlternativeName(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions
            .OfType<X509Extension>()
            .FirstOrDefault(item => string.Equals(item.Oid?.Value, "2.5.29.17", StringComparison.Ordinal));

        return extension?.Format(multiLine: false) ?? "";
    }

    private static void AddRemainingNetshValues(List<DetailRow> details, SslCertificateBinding binding)
    {
        // These keys are skipped because their values are already shown in the Hash and App ID
        // rows. IsKey compares them ignoring spaces and case.
        var handled = new[]
        {
            "Certificate Hash",
            "Application ID"
        };

        foreach (var rawValue in binding.RawValues.OrderBy(x => x.Key))
        {
            if (handled.Any(key => IsKey(rawValue.Key, key)))
            {
                continue;
            }

            details.Add(new DetailRow(rawValue.Key, rawValue.Value));
        }
    }

    /// <summary>
    /// Groups the "key : value" lines into records. A record starts at each IP:port or
    /// hostname:port key and ends at the next one, or at the end of the output.
    /// </summary>
    private static IReadOnlyList<SslCertificateBinding> ParseSslCertificateBindings(string output)
    {
        var result = new List<SslCertificateBinding>();
        Dictionary<string, string>? current = null;

        void AddCurrent()
        {
            if (current is null)
            {
                return;
            }

            // The IP:port key is tried first and the hostname:port key second; a record that has
            // neither is dropped without error.
            var endpointKind = SslCertificateBinding.IpPortEndpointKind;
            if (!TryGetValue(current, endpointKind, out var endpoint))
            {
                endpointKind = SslCertificateBinding.HostnamePortEndpointKind;
                if (!TryGetValue(current, endpointKind, out endpoint))
                {
                    return;
                }
            }

            result.Add(new SslCertificateBinding
            {
                IpPort = endpoint,
                EndpointKind = endpointKind,
                CertificateHash = GetValue(current, "Certificate Hash"),
                ApplicationId = GetValue(current, "Application ID"),
                CertificateStoreName = GetValue(current, "Certificate Store Name"),
                NegotiateClientCertificate = GetValue(current, "Negotiate Client Certificate"),
                RawValues = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase)
            });
        }

        foreach (var line in ReadNonEmptyLines(output))
        {
            var separator = line.IndexOf(" : ", StringComparison.Ordinal);
            if (separator < 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 3)..].Trim();

            // Before a new endpoint line starts a record, the previous record is flushed.
            if (IsEndpointKey(key))
            {
                AddCurrent();
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [key] = value
                };
                continue;
            }

            // Keys that appear before any endpoint go into a record with no endpoint, and
            // AddCurrent later drops that record.
            current ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            current[key] = value;
        }

        // Flushes the last record, because no endpoint line follows it.
        AddCurrent();
        return result;
    }

    /// <summary>
    /// Returns copies of the bindings with IsPortListening set from one snapshot of the active TCP
    /// listeners. ListeningProcess is always left empty.
    /// </summary>
    private static IReadOnlyList<SslCertificateBinding> AddListeningState(
        IReadOnlyList<SslCertificateBinding> bindings)
    {
        var listeningPorts = GetListeningTcpPorts();

        return bindings.Select(binding => new SslCertificateBinding
        {
            IpPort = binding.IpPort,
            EndpointKind = binding.EndpointKind,
            CertificateHash = binding.CertificateHash,
            ApplicationId = binding.ApplicationId,
            CertificateStoreName = binding.CertificateStoreName,
            NegotiateClientCertificate = binding.NegotiateClientCertificate,
            IsPortListening = binding.Port is { } port && listeningPorts.Contains(port),
            ListeningProcess = "",
            RawValues = binding.RawValues
        }).ToArray();
    }

    private static HashSet<int> GetListeningTcpPorts()
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Select(endpoint => endpoint.Port)
                .ToHashSet();
        }
        catch
        {
            // If the listener query throws, an empty set is returned, so every binding is reported
            // as not listening.
            return [];
        }
    }

    /// <summary>
    /// Each "Reserved URL" line starts a reservation; the trimmed lines that follow it are joined
    /// as that reservation's details until the next "Reserved URL" line.
    /// </summary>
    private static IReadOnlyList<UrlReservation> ParseUrlReservations(string output)
    {
        var result = new List<UrlReservation>();
        string? currentUrl = null;
        StringBuilder details = new();

        void AddCurrent()
        {
            if (currentUrl is null)
            {
                return;
            }

            result.Add(new UrlReservation(
                currentUrl,
                details.ToString().Trim(),
                true,
                TryGetUrlPort(currentUrl, out var port) ? port : null));
            currentUrl = null;
            details.Clear();
        }

        foreach (var line in ReadNonEmptyLines(output))
        {
            var item = TryParseNetshLine(line);
            if (item is not null && IsKey(item.Value.Key, "Reserved URL"))
            {
                AddCurrent();
                currentUrl = item.Value.Value;
                details.Clear();
                continue;
            }

            // Lines before the first reserved URL have no owner and are ignored.
            if (currentUrl is not null)
            {
                details.AppendLine(line.Trim());
            }
        }

        AddCurrent();
        return result;
    }

    /// <summary>
    /// CRLF is turned into LF before splitting, so lines carry no stray '\r'. Lines that are blank
    /// or only whitespace are removed.
    /// </summary>
    private static IEnumerable<string> ReadNonEmptyLines(string output) =>
        output.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line));

    /// <summary>
    /// Returns null when a line has no " : " separator; otherwise returns the trimmed text on each
    /// side of the first separator.
    /// </summary>
    private static (string Key, string Value)? TryParseNetshLine(string line)
    {
        const string separatorText = " : ";
        var separator = line.IndexOf(separatorText, StringComparison.Ordinal);
        if (separator < 0)
        {
            return null;
        }

        return (line[..separator].Trim(), line[(separator + separatorText.Length)..].Trim());
    }

    private static bool TryParsePort(string endpoint, out int port)
    {
        port = 0;
        var colon = endpoint.LastIndexOf(':');
        return colon >= 0 && int.TryParse(endpoint[(colon + 1)..], out port);
    }

    private static bool UrlMatchesPort(string url, int port)
    {
        return TryGetUrlPort(url, out var urlPort) && urlPort == port;
    }

    private static bool TryGetUrlPort(string url, out int port)
    {
        port = 0;
        // The netsh wildcard hosts + and * are not valid host names, so each is replaced with
        // localhost to let Uri parse the URL.
        var normalized = url.Replace("+", "localhost", StringComparison.Ordinal)
            .Replace("*", "localhost", StringComparison.Ordinal);
        if (Uri.TryCreate(
                normalized,
                UriKind.Absolute,
                out var uri))
        {
            port = uri.Port;
            return true;
        }

        // The regex runs on the raw URL only when Uri parsing fails.
        var match = PortRegex.Match(url);
        return match.Success && int.TryParse(match.Groups["port"].Value, out port);
    }

    private static X509Certificate2? FindCertificate(string storeName, string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
        {
            return null;
        }

        // LocalMachine is searched before CurrentUser, and the first match wins.
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            var certificate = FindCertificate(storeName, hash, location);
            if (certificate is not null)
            {
                return certificate;
            }
        }

        return null;
    }

    private static X509Certificate2? FindCertificate(
        string storeName,
        string hash,
        StoreLocation location)
    {
        // Any failure, such as a store name that can't be opened, is treated as not found.
        try
        {
            using var store = new X509Store(NormalizeStoreName(storeName), location);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates
                .Find(X509FindType.FindByThumbprint, NormalizeThumbprint(hash), validOnly: false)
                .OfType<X509Certificate2>()
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank name and the values "MY", "(null)" and "null", in any case, all map to the personal
    /// store "My"; any other name is passed through unchanged.
    /// </summary>
    private static string NormalizeStoreName(string storeName)
    {
        if (string.IsNullOrWhiteSpace(storeName) ||
            string.Equals(storeName, "MY", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(storeName, "My", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(storeName, "(null)", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(storeName, "null", StringComparison.OrdinalIgnoreCase))
        {
            return StoreName.My.ToString();
        }

        return storeName;
    }

    /// <summary>
    /// Removes spaces and upper-cases the value, so "ab 12 cd" becomes "AB12CD".
    /// </summary>
    private static string NormalizeThumbprint(string value) =>
        value.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();

    /// <summary>
    /// Wraps the value in double quotes and escapes any quote inside it with a backslash, so a"b
    /// becomes "a\"b".
    /// </summary>
    private static string QuoteNetshValue(string value) =>
        "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    private static string GetValue(Dictionary<string, string> values, string key) =>
        TryGetValue(values, key, out var value) ? value : "";

    /// <summary>
    /// Uses a linear scan with IsKey instead of a dictionary lookup, so "CertificateHash" still
    /// matches "Certificate Hash". The first match in enumeration order wins.
    /// </summary>
    private static bool TryGetValue(
        Dictionary<string, string> values,
        string key,
        out string value)
    {
        foreach (var item in values)
        {
            if (IsKey(item.Key, key))
            {
                value = item.Value;
                return true;
            }
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Compares the two keys with all spaces removed and letter case ignored.
    /// </summary>
    private static bool IsKey(string actual, string expected) =>
        string.Equals(actual.Replace(" ", "", StringComparison.Ordinal), expected.Replace(" ", "", StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase);

    private static bool IsEndpointKey(string key) =>
        IsKey(key, SslCertificateBinding.IpPortEndpointKind) || IsKey(key, SslCertificateBinding.HostnamePortEndpointKind);

    /// <summary>
    /// No timeout is passed, so a netsh call waits until the process exits.
    /// </summary>
    private static Task<string> RunNetshAsync(string arguments) =>
        RunProcessAsync("netsh", arguments);

    /// <summary>
    /// Runs the process with its output redirected, logs the command and its result, and returns
    /// stdout; a non-zero exit code throws.
    /// </summary>
    private static async Task<string> RunProcessAsync(
        string fileName,
        string arguments,
        TimeSpan? timeout = null)
    {
        var commandLine = fileName + " " + arguments;
        AppLog.Info("Executing command: " + commandLine);
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        // Throws when Process.Start returns no process object.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Nepodařilo se spustit " + fileName + ".");

        // Both streams are read before the wait begins, so a child that fills one pipe buffer
        // can't block while nothing drains it.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();

        if (timeout is { } timeoutValue)
        {
            var waitTask = process.WaitForExitAsync();
            // If the delay finishes first, the process tree is killed and a TimeoutException is
            // thrown; the output tasks are not awaited on this path.
            if (await Task.WhenAny(waitTask, Task.Delay(timeoutValue)) != waitTask)
            {
                AppLog.Error("Command timed out: " + commandLine, null);
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // The process can exit between timeout check and kill.
                }

                throw new TimeoutException($"{fileName} nedoběhl v limitu {timeoutValue.TotalSeconds:0.#} s.");
            }

            await waitTask;
        }
        else
        {
            await process.WaitForExitAsync();
        }

        var output = await outputTask;
        var error = await errorTask;
        AppLog.Info($"Command finished: {commandLine}; exitCode={process.ExitCode}; stdoutLength={output.Length}; stderrLength={error.Length}");
        // The exception message is stderr, or stdout when stderr is blank, so callers see netsh's
        // own error text.
        if (process.ExitCode != 0)
        {
            AppLog.Error($"Command failed: {commandLine}; stderr={TrimForLog(error)}; stdout={TrimForLog(output)}", null);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? output : error);
        }

        return output;
    }

    /// <summary>
    /// Returns an empty string for blank input; longer text is trimmed and cut to 1000 characters
    /// with "..." added, so 1500 characters become 1000 plus the marker.
    /// </summary>
    private static string TrimForLog(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var trimmed = value.Trim();
        return trimmed.Length > 1000 ? trimmed[..1000] + "..." : trimmed;
    }
}

/// <summary>
/// Holds a URL and user pair with init-only properties, both empty by default.
/// </summary>
public sealed class NewUrlReservationInput
{
    public string Url { get; init; } = "";
    public string User { get; init; } = "";
}
