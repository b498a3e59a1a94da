namespace WeldeNor.Installer;

/// <summary>The state a failed install leaves the computer in.</summary>
internal enum FailureState
{
    /// <summary>Nothing was changed: the failure came before the installed version was touched.</summary>
    Unchanged,

    /// <summary>Changes were made but undone: the previous version (or no version) is back in place.</summary>
    RolledBack,

    /// <summary>The installation was left half-way and the previous state could not be fully restored.</summary>
    Incomplete,
}
