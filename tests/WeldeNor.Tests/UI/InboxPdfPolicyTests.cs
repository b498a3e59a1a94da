/*
 * Checks InboxPdfPolicy.IsInInbox, which decides whether a file path lies in one of the given
 * inbox folders or in any folder below them. It matches whole folder names without regard to case,
 * and a blank path or an empty inbox list never matches.
 */
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class InboxPdfPolicyTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "weldenor-inbox-test");
    private static string P(params string[] parts) => Path.Combine([Root, .. parts]);

    [Fact]
    public void AFileInAnInboxOrBelowItIsInTheInbox()
    {
        // A blank inbox entry and a trailing separator on another entry do not stop the match.
        var inboxes = new[] { "", P("inbox") + Path.DirectorySeparatorChar };
        Assert.True(InboxPdfPolicy.IsInInbox(P("inbox", "a.pdf"), inboxes));
        Assert.True(InboxPdfPolicy.IsInInbox(P("inbox", "2026", "a.pdf"), inboxes));
        Assert.True(InboxPdfPolicy.IsInInbox(P("INBOX", "a.pdf"), inboxes)); // case-insensitive like Windows
    }

    [Fact]
    public void APrefixThatIsNotAWholeFolderNameDoesNotCount()
    {
        var inboxes = new[] { P("inbox") };
        // The inbox-files folder starts with the same characters as the inbox path but is a
        // different folder, so it must not match.
        Assert.False(InboxPdfPolicy.IsInInbox(P("inbox-files", "a.pdf"), inboxes));
        Assert.False(InboxPdfPolicy.IsInInbox(P("a.pdf"), inboxes));
        Assert.False(InboxPdfPolicy.IsInInbox("  ", inboxes));
        Assert.False(InboxPdfPolicy.IsInInbox(P("inbox", "a.pdf"), []));
    }
}
