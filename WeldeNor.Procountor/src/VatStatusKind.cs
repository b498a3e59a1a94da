namespace WeldeNor.Procountor;

/// <summary>
/// ALV-statuksen laji, päätelty Procountorin statuksen nimestä ja kuvauksesta.
/// </summary>
internal enum VatStatusKind
{
    Unknown,
    Domestic,
    EuGoods,
    EuServices,
    EuGeneric,
    EuNonCommunity,
    ImportGoods,
    ImportServices,
    ImportGeneric,
    OutsideEu,
    InternationalServicesReverseCharge,
    NoVatRegistration,
}
