namespace WeldeNor.Core.Licensing;

/// <summary>Tositteen laji, jolle kiintiöstä varataan.</summary>
public enum VoucherKind
{
    /// <summary>Muistiotosite.</summary>
    Memo,
    /// <summary>Kululasku.</summary>
    ExpenseClaim,
}

public static class VoucherKindExtensions
{
    /// <summary>Lajin nimi palvelun pyynnössä.</summary>
    public static string Wire(this VoucherKind kind) => kind switch
    {
        VoucherKind.ExpenseClaim => "expense_claim",
        _ => "memo",
    };
}
