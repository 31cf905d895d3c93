/*
 * Moves everything under a chosen data folder into a destination folder, after refusing a drive
 * root, a destination inside the source, the user profile, the application's base folder, a linked
 * folder or a repository root. ArchiveContents normalizes both paths and runs these checks, then
 * hands off to MoveContents, which recurses with the source fixed as root. IsWithin is the
 * containment test for both the destination guard and every entry enumerated. Links inside the
 * tree are skipped and stay where they are.
 */
using System;
using System.IO;
using System.Linq;

namespace WorldClient.EditorServices;

public static class DataRecovery
{
    public static bool IsWithin(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // A relative result that is rooted, for example on another drive, or that begins with a
        // parent step lies outside root. Equal paths give "." and count as within.
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public static void ArchiveContents(string source, string destination)
    {
        source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        destination = Path.GetFullPath(destination);
        if ((source.TrimEnd(Path.DirectorySeparatorChar) == Path.GetPathRoot(source)?.TrimEnd(Path.DirectorySeparatorChar)) ||
            IsWithin(source, destination) ||
            source.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase) ||
            source.Equals(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new IOException("This location is too broad to reset. Select a dedicated editor data folder.");
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders cannot be reset.");
        if (Directory.Exists(Path.Combine(source, ".git"))) throw new IOException("A repository root cannot be reset. Select its dedicated editor data folder.");
        MoveContents(source, destination, source);
    }

    private static void MoveContents(string folder, string target, string root)
    {
        Directory.CreateDirectory(target);
        foreach (var path in Directory.EnumerateFileSystemEntries(folder))
        {
            if (!IsWithin(root, path)) throw new IOException("Data path escaped its selected folder.");
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            var destination = Path.Combine(target, Path.GetFileName(path));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                MoveContents(path, destination, root);
                // Only folders the move emptied are deleted, so a folder still holding a skipped
                // link stays. The selected root itself is never deleted.
                if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
            }
            else File.Move(path, destination);
        }
    }
}
