namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-yhteyden kutsujen yhteiset rajat.
/// </summary>
public static class ProcountorSession
{
    /// <summary>
    /// How long one query call (with its retries) may take before the caller gives up.
    /// </summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);
}
