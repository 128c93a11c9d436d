/*
 * Exercises Logs.Write on the real companion.log, checking that Latest follows the newest line and
 * that the file is moved aside only once it is larger than 1,048,576 bytes.
 */
namespace Prinora.Tests;

public class LogsTests
{
    static readonly string LogPath = Path.Combine(Logs.Folder, "companion.log");

    [Fact]
    public void WriteSetsLatestAndAppendsTheLine()
    {
        Logs.Write("first line");
        Logs.Write("second line");

        Assert.Equal("second line", Logs.Latest);
        var lines = File.ReadAllLines(LogPath);
        Assert.EndsWith(" first line", lines[^2]);
        Assert.EndsWith(" second line", lines[^1]);
    }

    [Fact]
    public void WriteMovesALogOverOneMebibyteAside()
    {
        Directory.CreateDirectory(Logs.Folder);
        File.WriteAllBytes(LogPath, new byte[1_048_576]);

        // Exactly 1,048,576 bytes is not over the limit, so this line is appended and no .1 copy
        // appears yet.
        Logs.Write("at the limit");
        Assert.False(File.Exists(LogPath + ".1"));
        var full = new FileInfo(LogPath).Length;

        // The file is now over the limit, so it is moved aside whole, keeping the size recorded
        // above, and a fresh file holds only this line.
        Logs.Write("over the limit");
        Assert.Equal(full, new FileInfo(LogPath + ".1").Length);
        Assert.EndsWith(" over the limit", Assert.Single(File.ReadAllLines(LogPath)));
    }
}
