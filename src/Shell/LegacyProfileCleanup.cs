namespace WorldClient.Shell;

using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

// WebView2 leaves a WebView2Data_<pid> directory behind for every process that
// used it. This goes through them and reclaims the ones no process still owns.
//
// These directories hold nothing that is not recreated on the next launch, so
// nothing is copied anywhere. A directory is only deleted once its PID is gone,
// because WebView2 takes an exclusive lock on every file in its own directory
// and that lock is the only proof anyone needs that a browser still owns it.
//
// The most recently written one is kept even when its PID is gone: it is the
// thing the next launch starts from, and deleting it leaves the client with no
// home to join.
internal static class LegacyProfileCleanup
{
    internal readonly record struct Result(int Removed, long Bytes, int InUse, string? Kept);

    private const string TrashPrefix = ".deleting-";

    private static readonly Regex Profile = new(@"^WebView2Data_(\d+)$", RegexOptions.CultureInvariant);

    // A leftover means Directory.Delete failed part way through, which is the
    // reason it works through a single, explicitly named trash directory.
    private static readonly Regex Trash = new(@"^\.deleting-WebView2Data_\d+-[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// With AttributesToSkip set to None, hidden and system entries are listed too. The default
    /// would skip them and leave directories non-empty.
    /// </summary>
    private static readonly EnumerationOptions Everything = new()
    {
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = true,
    };

    internal static Result Run(string root, IReadOnlySet<string> keep, bool dryRun)
    {
        if (!Directory.Exists(root))
        {
            return default;
        }

        long reclaimed = 0;
        var removed = 0;
        var inUse = 0;

        if (!dryRun)
        {
            // Bytes from leftovers add to the reclaimed total but not to the removed count.
            foreach (var entry in new DirectoryInfo(root).EnumerateDirectories(".deleting-*", Everything))
            {
                if (!Trash.IsMatch(entry.Name) || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                reclaimed += Delete(entry);
            }
        }

        // This is a single snapshot. A PID reused by an unrelated process still keeps its
        // directory.
        var running = RunningPids();

        var entries = new DirectoryInfo(root)
            .EnumerateDirectories("WebView2Data_*", Everything)
            .Where(static d => Profile.IsMatch(d.Name) && !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .OrderByDescending(static d => d.LastWriteTimeUtc)
            .ToList();

        // Entries are ordered newest first, so skipping one keeps the newest whatever its PID. An
        // empty list does nothing.
        foreach (var entry in entries.Skip(1))
        {
            // Digits too long for an int fail to parse, and that directory is kept.
            if (!int.TryParse(Profile.Match(entry.Name).Groups[1].Value, out var pid) ||
                running.Contains(pid) ||
                keep.Contains(entry.Name))
            {
                continue;
            }

            if (dryRun)
            {
                // A dry run never tries the move, so directories that are in use still count here
                // and InUse stays zero.
                reclaimed += Measure(entry);
                removed++;
                continue;
            }

            // Renaming is what takes the directory out of use: once it is here
            // nothing can reopen it, so the slow walk below works on a tree no
            // one can race. A directory that will not move cannot be deleted.
            var trash = new DirectoryInfo(Path.Combine(root,
                TrashPrefix + entry.Name + '-' + Guid.NewGuid().ToString("N")[..8]));
            try
            {
                Directory.Move(entry.FullName, trash.FullName);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                inUse++;
                continue;
            }

            reclaimed += Delete(trash);
            removed++;
        }

        return new(removed, reclaimed, inUse, entries.FirstOrDefault()?.Name);
    }

    private static HashSet<int> RunningPids()
    {
        var processes = Process.GetProcesses();
        try
        {
            return [.. processes.Select(static p => p.Id)];
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static long Measure(DirectoryInfo directory)
    {
        long total = 0;
        try
        {
            foreach (var item in directory.EnumerateFileSystemInfos("*", Everything))
            {
                // An error stops the walk, and the total so far is returned.
                total += item switch
                {
                    FileInfo file => file.Length,
                    DirectoryInfo child when !child.Attributes.HasFlag(FileAttributes.ReparsePoint) => Measure(child),
                    _ => 0,
                };
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        return total;
    }

    // Sizes are taken while deleting, not in advance, so a directory that
    // cannot be removed is not counted as something that was freed.
    private static long Delete(DirectoryInfo directory)
    {
        long freed = 0;
        try
        {
            // The listing is copied first so that deleting does not disturb the enumeration.
            foreach (var entry in directory.EnumerateFileSystemInfos("*", Everything).ToArray())
            {
                // Reparse points are removed as links, never followed.
                if (entry is DirectoryInfo child && !child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    freed += Delete(child);
                    continue;
                }

                var length = entry is FileInfo file ? file.Length : 0;
                try
                {
                    // A read-only entry would refuse deletion.
                    if (entry.Attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        entry.Attributes &= ~FileAttributes.ReadOnly;
                    }

                    entry.Delete();
                    freed += length;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }

            if (directory.Attributes.HasFlag(FileAttributes.ReadOnly))
            {
                directory.Attributes &= ~FileAttributes.ReadOnly;
            }

            // This delete is not recursive, so it fails if anything inside survived. The trash
            // directory then stays for the next non-dry run.
            directory.Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        return freed;
    }

    /// <summary>
    /// For example, 3,670,016 bytes gives "3.5 MB" and exactly 1 &lt;&lt; 30 gives "1 GB".
    /// </summary>
    internal static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.##} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.#} MB",
        _ => $"{bytes / (double)(1L << 10):0} KB",
    };
}
