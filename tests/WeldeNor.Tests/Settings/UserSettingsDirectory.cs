using WeldeNor.Core;

namespace WeldeNor.Tests.Settings;

/// <summary>Tests that move the user settings folder (a process-wide setting) run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserSettingsCollection
{
    public const string Name = "User settings folder";
}

/// <summary>Points the settings folder and the error log at a fresh temporary folder.</summary>
public sealed class UserSettingsDirectory : IDisposable
{
    public UserSettingsDirectory()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "weldenor-user-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        SettingsFileStore.UserDirectoryOverride = Path;
        AppLog.LogFilePathOverride = System.IO.Path.Combine(Path, "Logs", "errors.log");
    }

    public string Path { get; }

    public void Dispose()
    {
        SettingsFileStore.UserDirectoryOverride = null;
        AppLog.LogFilePathOverride = null;
        Directory.Delete(Path, recursive: true);
    }
}
