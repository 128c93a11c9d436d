/*
 * Checks that Preferences gives back both flags after a save, and that a truncated JSON file or a
 * JSON null loads with both flags false.
 */
namespace Prinora.Tests;

public class PreferencesTests
{
    [Fact]
    public void SaveThenLoadGivesBackBothFlags()
    {
        new Preferences { WelcomeCompleted = true, StartupInitialized = true }.Save();

        var loaded = Preferences.Load();

        Assert.True(loaded.WelcomeCompleted);
        Assert.True(loaded.StartupInitialized);
    }

    [Theory]
    [InlineData("{ \"WelcomeCompleted\": tru")]
    [InlineData("null")]
    public void MalformedOrNullFileLoadsDefaults(string text)
    {
        Directory.CreateDirectory(Preferences.Folder);
        File.WriteAllText(Preferences.FilePath, text);

        // Neither input is expected to throw; both must come back as an object whose flags are
        // false.
        var loaded = Preferences.Load();

        Assert.False(loaded.WelcomeCompleted);
        Assert.False(loaded.StartupInitialized);
    }
}
