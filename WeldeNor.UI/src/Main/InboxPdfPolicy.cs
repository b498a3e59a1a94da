using System;
using System.Collections.Generic;
using System.IO;

namespace WeldeNor.UI.Main;

/// <summary>
/// Decides whether a PDF lies in one of the data inbox folders.
///
/// Kept free of WinUI so the rule can be tested without a window or an event loop.
/// </summary>
public static class InboxPdfPolicy
{
    /// <summary>True when the file's folder is one of the inbox folders (case-insensitive, like Windows paths).</summary>
    public static bool IsInInbox(string pdfPath, IEnumerable<string> inboxDirectories)
    {
        if (string.IsNullOrWhiteSpace(pdfPath))
            return false;

        string directory;
        try
        {
            // The file's own folder is compared, so a PDF in a subfolder of an inbox still matches
            // through the prefix test below.
            directory = Normalize(Path.GetDirectoryName(Path.GetFullPath(pdfPath)));
        }
        catch (Exception)
        {
            // An invalid or unresolvable path counts as not in the inbox instead of throwing.
            return false;
        }

        // A root-level path trimmed to nothing is treated as not inside any inbox.
        if (directory.Length == 0)
            return false;

        foreach (string candidate in inboxDirectories)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            string inbox;
            try
            {
                inbox = Normalize(Path.GetFullPath(candidate));
            }
            catch (Exception)
            {
                // A malformed inbox entry is skipped so the remaining folders are still checked.
                continue;
            }
            if (inbox.Length == 0)
                continue;

            // Equal-with-the-name already counts as inside, and a prefix match that is
            // a whole component: "inbox-files" has to be somebody else's folder.
            if (!string.Equals(directory, inbox, StringComparison.OrdinalIgnoreCase))
            {
                if (!directory.StartsWith(inbox + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Trailing separators are removed so "C:\\Inbox\\" and "C:\\Inbox" compare equal before the
    /// separator is re-added for the prefix test.
    /// </summary>
    private static string Normalize(string? path)
        => string.IsNullOrEmpty(path)
            ? string.Empty
            : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
