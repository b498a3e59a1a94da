using System.Net.Http;
using System.Text.Json;


namespace WeldeNor.Core.Licensing;

/// <summary>
/// Yhden vuoron varaus palvelimella.
/// </summary>
public sealed class VoucherReservation
{
	public VoucherReservationMode Mode { get; }

	/// <summary><see cref="VoucherReservationMode.Skipped"/>:ssä varausta ei ole, ja arvo on <c>null</c>.</summary>
	public string? Id { get; }

	public string? Period { get; }

	internal VoucherReservation(VoucherReservationMode mode, string? id = null, string? period = null, VoucherQuota? quota = null, bool sentKey = false)
	{
		Mode = mode;
		Id = id;
		Period = period;
		Quota = quota;
		SentKey = sentKey;
	}

	public VoucherQuota? Quota { get; }

	/// <summary>
	/// Only the assembly can see whether a key was sent with the reservation.
	/// </summary>
	internal bool SentKey { get; }

	/// <summary>Ohitettu varaus — ei tunnusta eikä kiintiötä.</summary>
	public static VoucherReservation Skipped(string period)
	{
		return new VoucherReservation(VoucherReservationMode.Skipped, null, period, null, sentKey: false);
	}

	/// <summary>
	/// Only mode and period are printed; the id and quota stay out of log output.
	/// </summary>
	public override string ToString()
	{
		VoucherReservationMode mode = Mode;
		string? text = Period;
		return $"VoucherReservation {{ Mode = {mode}, Period = {text} }}";
	}

}
