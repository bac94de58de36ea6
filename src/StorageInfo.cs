/*
 * Reports disk usage: ready fixed and removable drives with their total and free space, plus the
 * sizes of four user folders. Folder sizes come from a recursive file walk that runs on a
 * background task and is kept in a lock-guarded cache, so Get shows a folder as null until a fresh
 * measurement exists. CleanTemp removes old temporary files and empty folders, and DiskCleanup
 * launches cleanmgr.exe.
 */
using System.IO;
using Bridge.Desktop.Contracts;

namespace Bridge.Desktop;

// What's using the disk, for the Storage page. The Downloads and Videos
// figures are a walk of those folders, so they're measured off the UI thread
// and cached; Drives is cheap and comes straight away.
static class StorageInfo
{
    /// <summary>
    /// Keyed by folder path, case-insensitively; At is the UTC time the walk finished. Get and the
    /// background walk both lock this dictionary.
    /// </summary>
    static readonly Dictionary<string, (long Size, DateTime At)> Sizes =
        new(StringComparer.OrdinalIgnoreCase);

    public static StorageView Get()
    {
        // Not every Windows has a C: drive, so don't assume C:.
        var drives = DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable; }
                          catch { return false; } })
            .Select(d => new DriveUse
            {
                Name  = d.Name.TrimEnd('\\'),
                Label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Local disk" : d.VolumeLabel,
                Total = d.TotalSize,
                Free  = d.AvailableFreeSpace,
            })
            .ToList();

        var folders = new List<FolderUse>();
        foreach (var (name, path) in
                 new[] { ("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                         ("Videos",    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                         ("Pictures",  Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                         ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) })
        {
            // A cached size is reused only while under five minutes old: four minutes old is
            // reused, six minutes old is treated as missing.
            long? size = null;
            lock (Sizes)
                if (Sizes.TryGetValue(path, out var c) && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(5))
                    size = c.Size;
            // On a miss this call reports null and a background walk refills the cache, so the
            // size shows up on a later call once the walk has finished.
            if (size is null)
                _ = Task.Run(() => { var s = Measure(path); lock (Sizes) Sizes[path] = (s, DateTime.UtcNow); });

            folders.Add(new FolderUse { Name = name, Path = path, Size = size });
        }

        return new StorageView { Drives = drives, Folders = folders };
    }

    static long Measure(string path)
    {
        long total = 0;
        try
        {
            // Skipping reparse points keeps the walk out of junctions and symbolic links.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                                   AttributesToSkip = FileAttributes.ReparsePoint };
            // Any failure leaves the total at what was counted so far, zero if nothing was; a file
            // whose length can't be read is just left out.
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
                try { total += file.Length; } catch { }
        }
        catch { }
        return total;
    }

    // Temporary files only; never the user's own downloads or documents, and
    // not anything a running copy might be using (those won't delete, and we
    // count what we actually removed).
    public static StorageClean CleanTemp()
    {
        long freed = 0;
        int count = 0;
        var cutoff = DateTime.UtcNow.AddDays(-1);
        var temp = Path.GetTempPath();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                               AttributesToSkip = FileAttributes.ReparsePoint };

        foreach (var file in new DirectoryInfo(temp).EnumerateFiles("*", options))
        {
            try
            {
                // Files written within the last day, or with "bridge" anywhere in their path, are
                // kept; freed and count grow only after Delete succeeds.
                if (file.LastWriteTimeUtc > cutoff || file.FullName.Contains("bridge", StringComparison.OrdinalIgnoreCase))
                    continue;
                var size = file.Length;
                file.Delete();
                freed += size;
                count++;
            }
            catch { }
        }

        // Longest paths first, so nested folders are tried before their parents; a folder is
        // removed only if it is empty and was last written over a day ago.
        foreach (var dir in new DirectoryInfo(temp).EnumerateDirectories("*", options).OrderByDescending(d => d.FullName.Length))
        {
            try { if (!dir.EnumerateFileSystemInfos().Any() && dir.LastWriteTimeUtc < cutoff) dir.Delete(); }
            catch { }
        }

        Bridge.Kit.Storage.Log.Info($"storage: cleaned {count} temporary files ({freed / 1024 / 1024} MB)");
        return new StorageClean { Freed = freed, Count = count };
    }

    public static void DiskCleanup()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cleanmgr.exe") { UseShellExecute = true });
    }
}
