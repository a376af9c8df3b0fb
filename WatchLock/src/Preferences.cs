/*
 * Stores the preferences record as indented JSON in settings.json. Load falls back to defaults
 * with a warning when the file cannot be read, parsed or holds an invalid hotkey, and never
 * rewrites the file. Save validates first, then writes through a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WatchLock;

public sealed record Preferences
{
    public Shortcut Hotkey { get; init; } = Shortcut.Default;
    /// <summary>
    /// Properties missing from the JSON keep these initializer values, because the serializer only
    /// assigns properties it finds.
    /// </summary>
    public bool ClotheslineEnabled { get; init; } = true;
    public bool CaptureClipboardImages { get; init; }
}

public sealed class SettingsStore
{
    public SettingsStore(string directory) => DirectoryPath = directory;

    public string DirectoryPath { get; }
    public string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public Preferences Load(out string? warning)
    {
        warning = null;
        // No file counts as a first run: defaults are returned with no warning.
        if (!File.Exists(FilePath))
            return new();

        try
        {
            var loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath));
            // A literal JSON null or an explicit null Hotkey fails here, as does a hotkey that
            // Validate rejects.
            if (loaded?.Hotkey is null || loaded.Hotkey.Validate() is not null)
                throw new InvalidDataException();
            return loaded;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            warning = "无法读取原设置，暂用默认快捷键；原文件未被改动。";
            return new();
        }
    }

    public void Save(Preferences preferences)
    {
        if (preferences.Hotkey.Validate() is { } error)
            throw new ArgumentException(error);

        Directory.CreateDirectory(DirectoryPath);
        var temporary = Path.Combine(DirectoryPath, $"settings-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true }));
            // Overwriting move swaps the finished file into place in one step, so an interrupted
            // write leaves the old settings intact. The finally block removes the temporary file
            // if the write or move failed.
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
