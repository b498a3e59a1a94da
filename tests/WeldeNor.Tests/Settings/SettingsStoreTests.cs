using WeldeNor.Core;

namespace WeldeNor.Tests.Settings;

[Collection(UserSettingsCollection.Name)]
public class SettingsStoreTests
{
    [Fact]
    public void SettingsAreKeptInTheUserFolderAndABlankValueRemovesOne()
    {
        using var folder = new UserSettingsDirectory();
        Assert.Equal("https://api.procountor.com", AppSettings.GetProcountorBaseUrl());
        Assert.Null(AppSettings.GetPrivacyNoticeAcceptedVersion());
        Assert.False(AppSettings.GetAllowAiFallback());

        AppSettings.SetProcountorBaseUrl("https://api-test.procountor.com");
        AppSettings.SetProcountorCompanyName("Esimerkki Oy");
        AppSettings.SetPrivacyNoticeAcceptedVersion(0);
        AppSettings.SetProcountorCompanyName("  ");

        Assert.Equal("https://api-test.procountor.com", AppSettings.GetProcountorBaseUrl());
        Assert.Equal(0, AppSettings.GetPrivacyNoticeAcceptedVersion());
        Assert.Null(AppSettings.GetProcountorCompanyName());
        Assert.Equal(["PrivacyNoticeAcceptedVersion", "ProcountorBaseUrl"], AppSettings.ReadRawValuesForBackup().Keys.Order());
        Assert.True(File.Exists(Path.Combine(folder.Path, "settings.json")));
    }

    [Fact]
    public void KeysAreNotStoredWithoutDpapi()
    {
        using var folder = new UserSettingsDirectory();
        Assert.Throws<PlatformNotSupportedException>(() => AppSettings.SetProcountorApiKey("secret"));
        Assert.Throws<PlatformNotSupportedException>(() => AppSettings.SetLicenseKey("key"));
        AppSettings.SetClaudeApiKey(null);

        Assert.False(AppSettings.HasProcountorApiKey());
        Assert.Null(AppSettings.GetLicenseKey());
        Assert.Null(AppSettings.BackupSecrets("before-transfer-1"));
        Assert.DoesNotContain("secret", File.Exists(Path.Combine(folder.Path, "settings.json"))
            ? File.ReadAllText(Path.Combine(folder.Path, "settings.json")) : string.Empty);
    }

    [Fact]
    public void CorruptFileIsCopiedAsideBeforeItIsReplaced()
    {
        using var folder = new UserSettingsDirectory();
        var path = Path.Combine(folder.Path, "settings.json");
        File.WriteAllText(path, "{ rikki");

        Assert.Null(AppSettings.GetProcountorCompanyName());
        AppSettings.SetProcountorCompanyName("Esimerkki Oy");

        Assert.Equal("Esimerkki Oy", AppSettings.GetProcountorCompanyName());
        Assert.Contains(Directory.GetFiles(folder.Path, "settings.json.corrupt-*"), f => File.ReadAllText(f) == "{ rikki");
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void ReadTellsMissingCorruptAndOkApart()
    {
        using var folder = new UserSettingsDirectory();
        var path = Path.Combine(folder.Path, "x.json");
        Assert.Equal(SettingsFileStore.ReadStatus.Missing, SettingsFileStore.Read<int[]>(path, "Testitiedosto").Status);

        File.WriteAllText(path, "[1,");
        var corrupt = SettingsFileStore.Read<int[]>(path, "Testitiedosto");
        Assert.Equal(SettingsFileStore.ReadStatus.Corrupt, corrupt.Status);
        Assert.StartsWith("Testitiedosto on vioittunut", corrupt.Error);
        Assert.Equal("[1,", File.ReadAllText(corrupt.BackupPath!));

        SettingsFileStore.WriteAtomic(path, "[1,2]");
        Assert.Equal([1, 2], SettingsFileStore.Read<int[]>(path, "Testitiedosto").Value!);
    }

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
