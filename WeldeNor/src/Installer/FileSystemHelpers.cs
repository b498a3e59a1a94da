/*
 * Copies, measures and removes directory trees for the installer. CopyDirectory walks a tree and
 * sends each file through CopyFile, which overwrites the target and clears its read-only flag.
 * Removal starts with TryDeleteDirectory's retry loop, whose sleeps grow with each attempt.
 * DeleteDirectoryOrScheduleOnReboot builds on it and, when that fails, deletes item by item and
 * queues whatever resists for removal at reboot. Failures are written to the InstallerProgress
 * passed in.
 */
namespace WeldeNor.Installer;

internal static class FileSystemHelpers
{
    public static void CopyDirectory(string source, string target, Action? onFileCopied = null)
    {
        Directory.CreateDirectory(target);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            // The callback fires once per copied file, so a caller can compare its count with
            // CountFiles on the source.
            CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
            onFileCopied?.Invoke();
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            // The same callback is passed down, so progress counts files across the whole tree,
            // not just this level.
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), onFileCopied);
        }
    }

    public static void CopyFile(string source, string target)
    {
        File.Copy(source, target, overwrite: true);
        // File.Copy keeps the source's attributes, so a read-only source gives a read-only target;
        // clearing the flag lets a later overwrite or recursive delete succeed.
        var attributes = File.GetAttributes(target);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
        }
    }

    public static int CountFiles(string dir)
    {
        // A missing directory counts as zero files instead of throwing.
        if (!Directory.Exists(dir))
        {
            return 0;
        }

        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count();
    }

    public static long GetDirectorySize(string dir)
    {
        try
        {
            // Any failure, such as a missing directory or a file vanishing mid-scan, gives 0 for
            // the whole total rather than a partial sum.
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Sum(static f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }

    public static bool TryDeleteDirectory(string dir, InstallerProgress progress, int attempts = 4)
    {
        // With the default 4 attempts, the waits between tries are 750, 1500 and 2250 ms, with
        // none after the last.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // Checked on every pass, so a directory removed by another process or by an earlier
            // partial delete counts as success.
            if (!Directory.Exists(dir))
            {
                return true;
            }

            try
            {
                // Directory.Delete throws on read-only files, so their flags are cleared first.
                ClearReadOnly(dir);
                Directory.Delete(dir, recursive: true);
                return true;
            }
            catch (Exception ex)
            {
                progress.Log($"  Kansion poisto ei onnistunut ({attempt}/{attempts}): {dir}: {ex.Message}");
                if (attempt < attempts)
                {
                    Thread.Sleep(750 * attempt);
                }
            }
        }

        // Even after every attempt fails, the result is true if the directory has disappeared
        // meanwhile.
        return !Directory.Exists(dir);
    }

    /// <summary>
    /// Moves a directory, retrying while another process holds files in it; the last failure is
    /// thrown to the caller.
    /// </summary>
    public static void MoveDirectoryWithRetry(string source, string target, InstallerProgress progress, int attempts)
    {
        // The filter stops catching once attempt reaches attempts, which ends the loop by
        // rethrowing. Exception types other than these two are thrown at once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(source, target);
                progress.Log($"  Siirretty: {source} -> {target}");
                return;
            }
            catch (Exception ex) when (attempt < attempts && ex is IOException or UnauthorizedAccessException)
            {
                progress.Log($"  Kansion siirto ei onnistunut ({attempt}/{attempts}): {source} -> {target}: {ex.Message}");
                // Same linear backoff as TryDeleteDirectory.
                Thread.Sleep(750 * attempt);
            }
        }
    }

    public static bool DeleteDirectoryOrScheduleOnReboot(string dir, InstallerProgress progress)
    {
        if (TryDeleteDirectory(dir, progress))
        {
            return true;
        }

        try
        {
            // Taking a snapshot keeps deletions from disturbing the enumeration.
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    NativeMethods.MoveFileEx(file, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT);
                    progress.Log($"  Poistetaan uudelleenkäynnistyksessä: {file}");
                }
            }

            // Longer paths come first, so children are handled before their parents and each
            // non-recursive delete can find its directory already emptied.
            foreach (var subDirectory in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)
                         .OrderByDescending(static d => d.Length)
                         .ToList())
            {
                try
                {
                    Directory.Delete(subDirectory);
                }
                catch
                {
                    NativeMethods.MoveFileEx(subDirectory, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
            }

            try
            {
                Directory.Delete(dir);
            }
            catch
            {
                NativeMethods.MoveFileEx(dir, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
        }
        catch (Exception ex)
        {
            progress.Log($"  Poiston ajastus epäonnistui: {dir}: {ex.Message}");
        }

        // Returns false while the directory is still present, including when its removal is only
        // scheduled for reboot.
        return !Directory.Exists(dir);
    }

    /// <summary>
    /// Errors are ignored so that the delete itself reports the failure.
    /// </summary>
    private static void ClearReadOnly(string dir)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }
            }
        }
        catch
        {
            // ignore
        }
    }
}
