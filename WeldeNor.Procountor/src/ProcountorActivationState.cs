namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-yhdistämisen tila palvelussa.
/// </summary>
public enum ProcountorActivationState
{
    /// <summary>Odottaa hyväksyntää Procountorissa.</summary>
    Pending,

    /// <summary>Hyväksytty; yritykset ja API-avaimet on saatu.</summary>
    Completed,

    /// <summary>Vanheni ennen hyväksyntää tai ei enää löydy.</summary>
    Expired,

    /// <summary>Hylättiin Procountorissa.</summary>
    Rejected,
}

/// <summary>
/// Taustakyselyn tulos: ei odottavaa yhdistämistä, odottaa yhä, hyväksytty tai päättynyt.
/// </summary>
public enum ProcountorActivationWatchState
{
    None,
    Waiting,
    Approved,
    Ended,
}
