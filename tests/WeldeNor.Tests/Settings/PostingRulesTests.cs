/*
 * Checks what happens with a posting rules file that cannot be parsed. Loading still returns rules
 * and sets LastLoadError. Saving over the file leaves a posting-rules.json.corrupt-* copy of the
 * old content, writes the new rules and clears the error.
 */
using WeldeNor.Core;

namespace WeldeNor.Tests.Settings;

[Collection(UserSettingsCollection.Name)]
public class PostingRulesTests
{
    [Fact]
    public void PostingRulesOverACorruptFileAreSavedOnlyOnceTheOldFileIsBackedUp()
    {
        using var folder = new UserSettingsDirectory();
        File.WriteAllText(PostingRules.RulesPath, "{ rikki");

        var loaded = PostingRules.Load("Esimerkki Oy");
        Assert.NotNull(PostingRules.LastLoadError);
        loaded.DefaultSaveMode = "ExpenseClaim";
        PostingRules.Save(loaded, "Esimerkki Oy");

        Assert.Null(PostingRules.LastLoadError);
        Assert.Equal("ExpenseClaim", PostingRules.Load("Esimerkki Oy").DefaultSaveMode);
        Assert.NotEmpty(Directory.GetFiles(folder.Path, "posting-rules.json.corrupt-*"));
    }
}
