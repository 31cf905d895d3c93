/*
 * Exercises DataRecovery.ArchiveContents on a private temporary tree that each test instance
 * creates and Dispose deletes recursively. One test checks that every file and subfolder moves
 * into the archive folder under the same relative paths, leaving the source empty. The other
 * checks that an IOException is thrown and the files stay where they are when the archive lies
 * inside the source, when the source holds a .git folder, or when the source is the HOME folder.
 */
using WorldClient.EditorServices;

namespace WorldClient.Tests;

public sealed class DataRecoveryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("reset-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ArchiveMovesEverythingOut()
    {
        // Creating data/nested makes both levels at once, and Parent yields data, so the source
        // starts with one nested subfolder.
        var source = Directory.CreateDirectory(Path.Combine(root, "data", "nested")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(source, "nested", "tab.lua"), "print(1)");
        var archive = Path.Combine(root, "archive");

        DataRecovery.ArchiveContents(source, archive);

        // The source folder itself must still exist, but with nothing left in it.
        Assert.Empty(Directory.EnumerateFileSystemEntries(source));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(archive, "settings.json")));
        Assert.Equal("print(1)", File.ReadAllText(Path.Combine(archive, "nested", "tab.lua")));
    }

    [Fact]
    public void ArchiveRefusesUnsafeFolders()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        File.WriteAllText(Path.Combine(source, "settings.json"), "{}");

        // The archive target lies inside the source.
        Assert.Throws<IOException>(() => DataRecovery.ArchiveContents(source, Path.Combine(source, "archive")));

        Directory.CreateDirectory(Path.Combine(source, ".git"));
        // The archive target is now outside the source, so the new .git subfolder is the only
        // reason for refusal.
        Assert.Throws<IOException>(() => DataRecovery.ArchiveContents(source, Path.Combine(root, "archive")));
        Assert.True(File.Exists(Path.Combine(source, "settings.json")));

        var profile = Directory.CreateDirectory(Path.Combine(root, "profile")).FullName;
        File.WriteAllText(Path.Combine(profile, "notes.txt"), "keep");
        // HOME is pointed at the profile folder so that folder counts as the user's home, and the
        // finally block restores it for later tests.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", profile);
        try
        {
            // The trailing separator means the home comparison has to match with or without one.
            Assert.Throws<IOException>(() => DataRecovery.ArchiveContents(profile + Path.DirectorySeparatorChar, Path.Combine(root, "archive")));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        Assert.True(File.Exists(Path.Combine(profile, "notes.txt")));
    }
}
