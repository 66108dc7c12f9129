using System;
using Avalonia;

namespace zSslBindingsEditor;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Handlers are attached before the app starts so that failures during startup are logged
        // too.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Error("Unhandled AppDomain exception.", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Unobserved task exception.", e.Exception);
            // Marking the exception as observed keeps an unobserved task failure from being
            // escalated by the runtime.
            e.SetObserved();
        };
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            AppLog.Error("Unhandled UI exception.", e.Exception);
            // UI exceptions are logged and swallowed, so the window stays open instead of the app
            // terminating.
            e.Handled = true;
        };

        AppLog.Info("Application starting.");
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        // Runs only after the desktop lifetime returns, when the main window has closed.
        AppLog.Info("Application stopped.");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
