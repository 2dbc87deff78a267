/*
 * Keeps launcher settings as indented JSON with enums written by name, in a directory that
 * defaults to SpotStart under local application data, and appends timestamped lines to a log file
 * beside it. Load returns defaults when the file is missing or can't be read or parsed, then
 * repairs fields the JSON may have left null.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SpotStart;

internal sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly object _logLock = new();

    public SettingsStore(string? directory)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpotStart");
    }

    public string DirectoryPath { get; }
    private string SettingsPath => Path.Combine(DirectoryPath, "settings.json");

    public LauncherSettings Load()
    {
        if (!File.Exists(SettingsPath))
        {
            return new LauncherSettings();
        }
        LauncherSettings? settings;
        try
        {
            // A file holding only null deserializes to null, which the line after the catch
            // replaces with defaults.
            settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log($"Couldn't read {SettingsPath}, using defaults: {ex.Message}");
            return new LauncherSettings();
        }
        settings ??= new LauncherSettings();
        // JSON keeps no comparer, so the set is rebuilt to match paths without regard to case; a
        // missing list becomes empty.
        settings.Favorites = new HashSet<string>(settings.Favorites ?? [], StringComparer.OrdinalIgnoreCase);
        // Null entries and entries without a name or a path are dropped.
        settings.CustomPrograms = (settings.CustomPrograms ?? []).Where(p => p?.Name is not null && p.Path is not null).ToList();
        settings.Folders = ProgramFolders.Sanitize(settings.Folders);
        return settings;
    }

    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Unlike Load, this method catches no failures, so they reach the caller.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Json));
    }

    public void Log(string text)
    {
        try
        {
            // Serializes appends that come from several threads through this instance.
            lock (_logLock)
            {
                Directory.CreateDirectory(DirectoryPath);
                File.AppendAllText(Path.Combine(DirectoryPath, "spotstart.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Logging runs inside the error handlers, so it must never throw.
        }
    }
}
