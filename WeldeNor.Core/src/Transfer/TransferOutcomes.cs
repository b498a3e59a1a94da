namespace WeldeNor.Core.Transfer;

/// <summary>Siirtokoodin luonnin lopputulos (<see cref="TransferClient.CreateAsync"/>).</summary>
public enum TransferCreateOutcome
{
    Created,
    TooLarge,
    TooManyPending,
    LicenseInactive,
    RateLimited,
    InvalidRequest,
    Unavailable
}

/// <summary>Siirron noudon lopputulos (<see cref="TransferClient.RedeemAsync"/>).</summary>
public enum TransferRedeemOutcome
{
    Redeemed,
    /// <summary>Salasana ei kelpaa; palvelu kertoo jäljellä olevat yritykset.</summary>
    WrongCode,
    NotFound,
    TooNew,
    RateLimited,
    InvalidRequest,
    Unavailable,
    CannotOpenYet = WrongCode
}

/// <summary>Siirron perumisen lopputulos (<see cref="TransferClient.CancelAsync"/>).</summary>
public enum TransferCancelOutcome
{
    Cancelled,
    /// <summary>Siirto on jo noudettu, peruttu tai vanhentunut.</summary>
    NotFound,
    Unavailable,
    AlreadyGone = NotFound
}
