using System.Runtime.CompilerServices;

// Logs and Preferences share one folder and Updater's native library is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prinora.Tests;

static class Setup
{
    /// <summary>
    /// Points LocalApplicationData, where Preferences and Logs keep their files, at a new folder on
    /// machines other than Windows, so that a test run leaves the user's own files alone.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        if (!OperatingSystem.IsWindows()) Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("braroria-").FullName);
    }
}
