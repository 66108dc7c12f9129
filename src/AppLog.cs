namespace zSslBindingsEditor;

/// <summary>
/// Appends timestamped lines to a log file in the folder that holds ui-settings.json.
/// </summary>
public static class AppLog
{
    private static readonly object Sync = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : message + " " + exception);

    private static void Write(string level, string message)
    {
        try
        {
            var folder = Path.GetDirectoryName(UiSettingsStore.GetSettingsPath())!;
            // Calls come from several threads; the lock keeps their lines whole.
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "zSslBindingsEditor.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logovani nema blokovat aplikaci.
        }
    }
}
