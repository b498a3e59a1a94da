/*
 * Tests the pure helpers behind the company menu. Entries turns key and name pairs into company
 * items, a separator and a settings item. HeaderText names the selected company, and ToolTipText
 * adds a trimmed problem text to the tooltip.
 */
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class CompanyMenuTests
{
    /// <summary>
    /// The padded first name shows that entry texts are trimmed to "Oy Abc".
    /// </summary>
    private static readonly CompanyOption[] Two = [new("prod:1", " Oy Abc "), new("prod:2", "Oy Def")];

    [Fact]
    public void WithoutCompaniesOnlyTheConnectEntryShows()
    {
        // With no companies there is no separator: only one entry carrying ConnectText instead of
        // SettingsText.
        var entry = Assert.Single(CompanyMenu.Entries([], "prod:1"));
        Assert.Equal(CompanyMenuEntryKind.ProcountorSettings, entry.Kind);
        Assert.Equal(CompanyMenu.ConnectText, entry.Text);
        Assert.Equal(CompanyMenu.NotConnectedText, CompanyMenu.HeaderText([], "prod:1"));
    }

    [Fact]
    public void CompaniesComeFirstWithTheSelectedOneCheckedThenSeparatorAndSettings()
    {
        var entries = CompanyMenu.Entries(Two, "prod:2");

        Assert.Equal(
            [CompanyMenuEntryKind.Company, CompanyMenuEntryKind.Company, CompanyMenuEntryKind.Separator, CompanyMenuEntryKind.ProcountorSettings],
            entries.Select(e => e.Kind));
        Assert.Equal(["Oy Abc", "Oy Def"], entries.Take(2).Select(e => e.Text));
        // Selection goes by key, so "prod:2" checks only the second company.
        Assert.Equal([false, true], entries.Take(2).Select(e => e.IsChecked));
        Assert.Equal(CompanyMenu.SettingsText, entries[3].Text);
    }

    /// <summary>
    /// A key that matches no company falls back to NotConnectedText rather than failing.
    /// </summary>
    [Theory]
    [InlineData("prod:1", "Yritys: Oy Abc")]
    [InlineData("PROD:1", CompanyMenu.NotConnectedText)] // keys are case-sensitive
    public void HeaderNamesTheSelectedCompany(string? key, string header)
        => Assert.Equal(header, CompanyMenu.HeaderText(Two, key));

    [Fact]
    public void HeaderOfANamelessCompanyReadsNotConnectedAndAProblemFollowsTheToolTip()
    {
        // A whitespace-only name counts as no name.
        Assert.Equal(CompanyMenu.NotConnectedText, CompanyMenu.HeaderText([new("k", " ")], "k"));
        Assert.Equal(CompanyMenu.ToolTip, CompanyMenu.ToolTipText("  "));
        // A whitespace-only problem leaves the tooltip as it is. Otherwise the trimmed text
        // follows a blank line.
        Assert.Equal(CompanyMenu.ToolTip + "\n\nAvain puuttuu.", CompanyMenu.ToolTipText(" Avain puuttuu. "));
    }
}
