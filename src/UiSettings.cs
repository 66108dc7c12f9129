/*
 * Stores window size, splitter ratios and grid column widths as indented JSON under the roaming
 * application data folder. Load and Save swallow every exception, so a missing or malformed file
 * means no stored settings and a failed write is dropped.
 */
using System.Text.Json;

namespace zSslBindingsEditor;

public sealed class UiSettings
{
    public double? WindowWidth { get; init; }
    public double? WindowHeight { get; init; }
    public double? TopContentRatio { get; init; }
    public double? LeftContentRatio { get; init; }
    /// <summary>
    /// Start empty, so JSON lacking these arrays still deserializes to usable lists.
    /// </summary>
    public List<double> BindingColumnWidths { get; init; } = new();
    public List<double> ReservationColumnWidths { get; init; } = new();
}

public static class UiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static UiSettings? Load()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            // A file holding a bare JSON null also returns null here.
            return JsonSerializer.Deserialize<UiSettings>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(UiSettings settings)
    {
        try
        {
            var path = GetSettingsPath();
            // Creates the nested folders on first save; the combined path always has a parent
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch
        {
            // UI nastaveni nema blokovat aplikaci.
        }
    }

    internal static string GetSettingsPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MELTETIX",
            "zSslBindingsEditor",
            "ui-settings.json");
    }
}
