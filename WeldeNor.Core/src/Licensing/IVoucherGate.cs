namespace WeldeNor.Core.Licensing;

/// <summary>
/// Tositekiintiön portti: tosite varataan ennen muodostusta ja sen lopputulos ilmoitetaan jälkikäteen.
/// </summary>
public interface IVoucherGate
{
    /// <summary>Varaa yhden tositteen; heittää <see cref="VoucherException"/>in, kun tositetta ei saa muodostaa.</summary>
    Task<VoucherReservation> ReserveAsync(VoucherKind kind, CancellationToken cancellationToken = default);

    /// <summary>Ilmoittaa varatun tositteen lopputuloksen. Ei heitä.</summary>
    Task ReportAsync(VoucherReservation reservation, bool ok, string? error = null, CancellationToken cancellationToken = default);
}
