using WeldeNor.Core;

namespace WeldeNor.Tests.Settings;

[Collection(UserSettingsCollection.Name)]
public class SavedCardsTests
{
    [Theory]
    [InlineData("**** 1234", "1234")]
    [InlineData("1234 5678 9012 3456", "3456")]
    [InlineData("12a", "12")]
    [InlineData(null, "")]
    public void LastFourDigitsAreTakenFromMaskedText(string? text, string expected) =>
        Assert.Equal(expected, SavedCards.NormalizeLast4(text));

    [Fact]
    public void CardIsFoundByItsLastDigitsAndAnUnreadableFileIsReported()
    {
        using var folder = new UserSettingsDirectory();
        SavedCards.Save(new SavedCardsConfig { Cards = [new SavedCardEntry { Last4Digits = "*1234", PaymentMethod = "DEBIT_CARD" }] });
        var cards = SavedCards.Load();
        Assert.Equal("DEBIT_CARD", SavedCards.FindByLast4(cards, "xxxx xxxx xxxx 1234")?.PaymentMethod);
        Assert.Null(SavedCards.FindByLast4(cards, "234"));
        Assert.Null(SavedCards.LastLoadError);

        File.WriteAllText(SavedCards.FilePath, "[");
        Assert.Empty(SavedCards.Load().Cards!);
        Assert.NotNull(SavedCards.LastLoadError);
    }
}
