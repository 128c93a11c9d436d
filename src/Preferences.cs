/*
 * Stores the two first-run flags as JSON in the user's local application data folder, and loads
 * defaults when the file is missing, unreadable or malformed.
 */
using System.IO;
using System.Text.Json;

namespace Prinora;

sealed class Preferences
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prinora", "CameraCalibration");
    public static readonly string FilePath = Path.Combine(Folder, "preferences.json");

    public bool WelcomeCompleted { get; set; }
    public bool StartupInitialized { get; set; }

    public static Preferences Load()
    {
        // A file holding JSON null deserializes to null, which also yields defaults.
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new Preferences(); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return new Preferences(); }
    }

    /// <summary>
    /// Writes to a temporary file, then replaces the real one, so a failed write leaves the
    /// previous file intact. Errors propagate to the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
}
