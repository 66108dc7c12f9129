/*
 * Base class for the tests and host of the headless Avalonia app. Each instance gets a fresh temp
 * folder, which serves as the netsh stub's state file location and as the settings root.
 * stubs/netsh is placed first on PATH, so the app and the helpers both run the stub. The remaining
 * helpers poll the UI dispatcher until a condition holds, and click buttons or answer owned
 * dialogs.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(zSslBindingsEditor.Tests.WindowTest))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zSslBindingsEditor.Tests;

/// <summary>
/// Each test gets its own netsh state and ApplicationData folder, with stubs/netsh first on PATH.
/// </summary>
public class WindowTest : IDisposable
{
    /// <summary>
    /// Five levels up from the test output folder.
    /// </summary>
    protected static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    protected readonly string Folder = Directory.CreateTempSubdirectory("zssl-").FullName;

    public WindowTest()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is joined with ':', a Unix separator. The check keeps Stubs from being prepended
        // more than once.
        if (!path.StartsWith(Stubs + ":"))
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
        }

        // Each test gets its own stub state file, so netsh starts empty. XDG_CONFIG_HOME moves the
        // app's settings and log into Folder.
        Environment.SetEnvironmentVariable("NETSH_STATE", Path.Combine(Folder, "netsh.json"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public virtual void Dispose() => Directory.Delete(Folder, recursive: true);

    /// <summary>
    /// Puts the test's own netsh script before stubs/netsh on PATH; deleting the file lets stubs/netsh answer again.
    /// </summary>
    protected string FakeNetsh(string script)
    {
        // Always the same fake/netsh file, so a later call overwrites the earlier script.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "fake")).FullName, "netsh");
        File.WriteAllText(file, script);
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(file) + ":" + Environment.GetEnvironmentVariable("PATH"));
        return file;
    }

    /// <summary>
    /// Runs whichever netsh comes first on PATH and returns only its stdout. The exit code is
    /// ignored.
    /// </summary>
    protected static string Netsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { RedirectStandardOutput = true })!;
        // Stdout is read to the end before waiting, so a full pipe cannot block the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    protected static async Task<MainWindow> OpenAsync()
    {
        var window = new MainWindow();
        window.Show();
        // The status text starts with "Načteno" only once the first load has finished.
        await WaitFor(() => window.StatusText.StartsWith("Načteno"));
        return window;
    }

    /// <summary>
    /// Pumps the UI dispatcher between polls, so pending UI work runs. The test fails after 10
    /// seconds.
    /// </summary>
    protected static async Task WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    protected static async Task Click(Visual root, Func<Button, bool> match)
    {
        await WaitFor(() => root.GetVisualDescendants().OfType<Button>().Any(match));
        // Raises the Click event directly on the first matching button.
        root.GetVisualDescendants().OfType<Button>().First(match).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    protected static async Task<Window> Dialog(Window owner, string title)
    {
        await WaitFor(() => owner.OwnedWindows.Any(window => window.Title == title));
        return owner.OwnedWindows.First(window => window.Title == title);
    }

    protected static async Task Answer(Window window, string title, string answer)
    {
        await Click(await Dialog(window, title), answer);
        // Waits until no owned window remains, so it expects this dialog to be the only one open.
        await WaitFor(() => window.OwnedWindows.Count == 0);
    }

    protected static Task Click(Visual root, string content) => Click(root, button => Equals(button.Content, content));
}
