namespace WeldeNor.Procountor;

/// <summary>
/// Minkä lajin asiakirjaan kuitti tallentui Procountorissa.
/// </summary>
public enum ProcountorDocumentKind
{
    /// <summary>Muistiotosite (JOURNAL), johon kuitin rivit lisätään.</summary>
    Memo,

    /// <summary>Kululasku (BILL_OF_CHARGES); liite lähetetään laskulle.</summary>
    ExpenseClaim,

    /// <summary>Aloitettu tallennus, jonka kohde on tosite; laji tarkentuu tuloksesta.</summary>
    Voucher,

    /// <summary>Aloitettu tallennus, jonka kohde on lasku; laji tarkentuu tuloksesta.</summary>
    Invoice,
}
