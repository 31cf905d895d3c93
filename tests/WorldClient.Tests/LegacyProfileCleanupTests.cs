/*
 * Tests LegacyProfileCleanup over a temporary folder of fake WebView2 profile folders. Each folder
 * gets a Default/Cookies file of a chosen size and a backdated write time. A dry run and then a
 * real run must reclaim only the stale profile and the leftover, while keeping the newest, the
 * running, the listed and the non-matching folders. FormatBytes is checked for its unit choice.
 */
using System.Globalization;
using WorldClient.Shell;

namespace WorldClient.Tests;

public sealed class LegacyProfileCleanupTests : IDisposable
{
    // Far above any PID an operating system hands out, so no process owns it.
    private const int DeadPid = 2_000_000_001;

    private readonly string root = Directory.CreateTempSubdirectory("profiles-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Folder(string name, int bytes, int ageMinutes)
    {
        // The folder's last write time is set after the file is written, so each folder's age is
        // exactly what the test asks for.
        var path = Directory.CreateDirectory(Path.Combine(root, name, "Default")).Parent!.FullName;
        File.WriteAllBytes(Path.Combine(path, "Default", "Cookies"), new byte[bytes]);
        Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-ageMinutes));
        return path;
    }

    [Fact]
    public void RunReclaimsOnlyDeadOlderProfilesAndLeftovers()
    {
        // This folder's PID is dead, yet it is expected to survive because its write time is the
        // most recent.
        var newest = Folder($"WebView2Data_{DeadPid - 1}", 10, 0);
        var old = Folder($"WebView2Data_{DeadPid}", 3000, 60);
        var leftover = Folder($".deleting-WebView2Data_{DeadPid - 2}-0123abcd", 500, 90);
        var running = Folder($"WebView2Data_{Environment.ProcessId}", 10, 30);
        var kept = Folder($"WebView2Data_{DeadPid - 3}", 10, 30);
        var other = Folder("EBWebView", 10, 120);
        var keep = new HashSet<string> { Path.GetFileName(kept) };

        var dry = LegacyProfileCleanup.Run(root, keep, dryRun: true);

        // The dry run's byte total counts only the 3000-byte dead profile; the real run's 3500
        // adds the leftover's 500. Both runs report the newest folder's name.
        Assert.Equal(new LegacyProfileCleanup.Result(1, 3000, 0, Path.GetFileName(newest)), dry);
        Assert.True(Directory.Exists(old) && Directory.Exists(leftover));

        var result = LegacyProfileCleanup.Run(root, keep, dryRun: false);

        Assert.Equal(new LegacyProfileCleanup.Result(1, 3500, 0, Path.GetFileName(newest)), result);
        // Only the newest, running, kept and non-matching folders remain.
        Assert.Equal(
            new[] { newest, running, kept, other }.Order(),
            Directory.EnumerateDirectories(root).Order());
    }

    [Fact]
    public void FormatBytesPicksTheUnit()
    {
        // Invariant culture fixes the decimal separator as a point in the expected strings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("2 KB", LegacyProfileCleanup.FormatBytes(2048));
        // 3,670,016 is 3.5 × 1,048,576, so the value is shown in MB with one decimal place.
        Assert.Equal("3.5 MB", LegacyProfileCleanup.FormatBytes(3_670_016));
        Assert.Equal("1 GB", LegacyProfileCleanup.FormatBytes(1L << 30));
    }
}
