using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using WeldeNor.Core;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-yhdistämisen hyväksynnän odottaminen kyselemällä yhdistämisen tilaa.
/// </summary>
public static class ProcountorActivation
{
	/// <summary>Oletuskysely: rauhallinen, koska käyttäjä hyväksyy Procountorin suostumuksen selaimessa.</summary>
	public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

	/// <summary>
	/// Kyselee yhdistämisen tilaa, kunnes se ei enää odota tai yhdistäminen vanhenee.
	/// </summary>
	/// <remarks>
	/// Ohimenevä virhe (ei HTTP-tilaa, HTTP 429 tai HTTP 5xx) ei keskeytä odotusta; muut
	/// <see cref="ProcountorApiException"/>-virheet välittyvät kutsujalle. Vanhentuminen tarkistetaan
	/// ennen jokaista kyselyä.
	/// </remarks>
	public static async Task<ProcountorActivationStatus> WaitForCompletionAsync(IProcountorActivationService service,
	                                                                            ProcountorActivationStart activation,
	                                                                            System.Threading.CancellationToken ct,
	                                                                            TimeSpan? pollInterval = null,
	                                                                            Func<TimeSpan, System.Threading.CancellationToken, Task>? delay = null,
	                                                                            Func<DateTimeOffset>? utcNow = null)
	{
		ArgumentNullException.ThrowIfNull(service);
		ArgumentNullException.ThrowIfNull(activation);

		TimeSpan interval = pollInterval ?? DefaultPollInterval;
		Func<TimeSpan, System.Threading.CancellationToken, Task> wait = delay ?? ((d, token) => Task.Delay(d, token));
		Func<DateTimeOffset> now = utcNow ?? (() => DateTimeOffset.UtcNow);

		ProcountorApiException? lastTransient = null;
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			// Vanhentuessa viimeisin ohimenevä virhe kertoo syyn paremmin kuin pelkkä vanhentuminen.
			if (now() >= activation.ExpiresAt)
			{
				// Expiry reached while the last poll failed transiently rethrows that failure
				// instead of reporting Expired; a successful pending poll clears it.
				if (lastTransient != null) throw lastTransient;
				return new ProcountorActivationStatus(ProcountorActivationState.Expired, Array.Empty<ProcountorActivatedCompany>(),
				                                      "Yhdistämistä ei hyväksytty Procountorissa ajoissa. Aloita yhdistäminen uudelleen.");
			}

			try
			{
				ProcountorActivationStatus status = await service.GetStatusAsync(activation, ct).ConfigureAwait(false);
				if (status.State != ProcountorActivationState.Pending) return status;

				lastTransient = null;
			}
			catch (ProcountorApiException ex) when (IsTransient(ex))
			{
				lastTransient = ex;
			}

			// The delay honours the token, so cancellation also interrupts the wait between polls.
			await wait(interval, ct).ConfigureAwait(false);
		}
	}

	internal static bool IsTransient(ProcountorApiException ex)
	{
		System.Net.HttpStatusCode? status = ex.StatusCode;
		// Ei-HTTP-virhe (esim. verkkovirhe) tai palvelimen pyytämä hidastus.
		if (status == null || status == System.Net.HttpStatusCode.TooManyRequests) return true;
		// Every 5xx status is treated as transient; other 4xx codes are final.
		return (int) status.Value >= 500;
	}
}

/// <summary>
/// Paikallisesti tallennettu odottava Procountor-yhdistäminen ja sen mahdollinen sinetöity vastaus.
/// Tila säilyy sovelluksen uudelleenkäynnistyksen yli.
/// </summary>
public sealed partial record PendingProcountorActivation(ProcountorActivationStart Start,
                                                         bool RequestApproval,
                                                         string? SealedResult = null,
                                                         DateTimeOffset? ReceivedAt = null)
{
	/// <summary>Noudettua vastausta säilytetään enintään viikon.</summary>
	public static readonly TimeSpan ResultLifetime = TimeSpan.FromDays(7);

	/// <summary>Onko sealed-vastaus säilytetty ja pitäisikö ottaa etualalle.</summary>
	public bool HasResult => !string.IsNullOrWhiteSpace(SealedResult);

	/// <summary>
	/// Overridden so logging never prints the poll secret, private key or sealed result that the
	/// record's generated ToString would include.
	/// </summary>
	public override string ToString() => $"PendingProcountorActivation {{ ExpiresAt = {Start.ExpiresAt:O}, HasResult = {HasResult} }}";

	/// <summary>Tiedoston sisältö; älä tallenna sitä mihinkään kirjattavaan muotoon.</summary>
	public string Serialize()
	{
		// Only sealed links carry keys; without them the stored result could never be opened after
		// a restart.
		ActivationKeyPair keys = Start.SealKeys ?? throw new InvalidOperationException("Vain sinetöity yhdistäminen tallennetaan.");
		var json = new JsonObject
		{
			["v"]            = 1,
			["activationId"] = Start.ActivationId,
			["pollSecret"]   = Start.PollSecret,
			["activationUrl"] = Start.ActivationUrl.AbsoluteUri,
			["expiresAt"]    = Start.ExpiresAt.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
			["environment"]  = Start.Environment,
			["privateKey"]   = keys.PrivateKey,
			["publicKey"]    = keys.PublicKey,
			["requestApproval"] = RequestApproval,
			["sealed"]       = SealedResult,
			["receivedAt"]   = ReceivedAt?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
		};
		return json.ToJsonString();
	}
}

/// <summary>Taustakysely palaa tähän: ei mitään, vielä odottaa, hyväksytty tai lopullinen epäonnistuminen sekä ilmoitus.</summary>
public sealed record ProcountorActivationWatchResult(ProcountorActivationWatchState State, IReadOnlyList<ProcountorActivatedCompany> Companies, string? Message = null)
{
	public static ProcountorActivationWatchResult None { get; } = new(ProcountorActivationWatchState.None, Array.Empty<ProcountorActivatedCompany>());
	public static ProcountorActivationWatchResult Waiting { get; } = new(ProcountorActivationWatchState.Waiting, Array.Empty<ProcountorActivatedCompany>());

	/// <summary>
	/// Counts companies only, keeping company details out of logs.
	/// </summary>
	public override string ToString() => $"ProcountorActivationWatchResult {{ State = {State}, Companies = {Companies.Count} }}";
}

/// <summary>Seuraa odottavaa Procountor-yhdistämistä taustalla ja tallentaa sen tilan.</summary>
public sealed class ProcountorActivationWatcher
{
	/// <summary>Taustakyselyn väli.</summary>
	public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);

	private const string Expired = "Procountor-yhdistämistä ei hyväksytty ajoissa. Aloita yhdistäminen uudelleen.";

	private readonly Func<IProcountorActivationService> _service;
	private readonly Func<string?> _load;
	private readonly Action<string?> _save;
	private readonly Func<DateTimeOffset> _utcNow;
	private readonly object _gate = new();
	private readonly System.Threading.SemaphoreSlim _pollGate = new(1, 1);
	private PendingProcountorActivation? _current;
	private bool _loaded;

	public ProcountorActivationWatcher(Func<IProcountorActivationService> service, Func<string?> load, Action<string?> save, Func<DateTimeOffset>? utcNow = null)
	{
		_service = service ?? throw new ArgumentNullException(nameof(service));
		_load = load ?? throw new ArgumentNullException(nameof(load));
		_save = save ?? throw new ArgumentNullException(nameof(save));
		_utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
	}

	public event EventHandler? Changed;

	/// <summary>Viimeisin lopetusilmoitus käyttöliittymän näytettäväksi.</summary>
	public string? LastEndMessage { get; private set; }

	public PendingProcountorActivation? Current
	{
		get
		{
			bool expired = false;
			PendingProcountorActivation? current;
			lock (_gate)
			{
				EnsureLoaded();
				if (_current != null && IsStale(_current))
				{
					_current = null;
					// Tallennuksen epäonnistuminen ei estä paikallisen tilan tyhjentämistä.
					TrySave(null);
					LastEndMessage = Expired;
					expired = true;
				}
				current = _current;
			}
			// Changed is raised outside the lock so that handlers reading Current or calling
			// Finish cannot deadlock on _gate.
			if (expired) Changed?.Invoke(this, EventArgs.Empty);
			return current;
		}
	}

	/// <summary>Käyttäjä odottaa parhaillaan Procountorin hyväksyntää.</summary>
	public bool IsWaiting => Current is { HasResult: false };

	/// <summary>Hyväksyntä on noudettu ja se pitää saattaa loppuun etualalla.</summary>
	public bool HasApproval => Current is { HasResult: true };

	public void Begin(ProcountorActivationStart start, bool requestApproval)
	{
		ArgumentNullException.ThrowIfNull(start);
		// Vain sinetöity yhdistäminen voidaan tallentaa ja seurata.
		if (!start.IsSealed) return;

		var pending = new PendingProcountorActivation(start, requestApproval);
		lock (_gate)
		{
			// Marks the store as loaded so a later EnsureLoaded does not overwrite this new link
			// with the older saved one.
			_loaded = true;
			_current = pending;
			LastEndMessage = null;
			// Tallennuksen epäonnistuminen ei kumoa paikallista tilaa.
			TrySave(pending);
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Yksi taustakysely odottavan yhdistämisen tilasta.
	/// </summary>
	public async Task<ProcountorActivationWatchResult> PollAsync(System.Threading.CancellationToken ct)
	{
		// Only one poll runs at a time, so two callers never fetch and store the same result
		// concurrently; other watcher methods still run alongside and are guarded by _gate.
		await _pollGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// Reading Current also clears a stale link and raises Changed, so an expired link ends
			// here before any network call.
			PendingProcountorActivation? current = Current;
			if (current == null) return ProcountorActivationWatchResult.None;

			// Vastaus on jo noudettu – ei uutta kyselyä.
			if (current.HasResult) return ApprovedResult(current);

			ProcountorActivationStatus status;
			try
			{
				status = await _service().GetStatusAsync(current.Start, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch (ProcountorApiException ex) when (ProcountorActivation.IsTransient(ex))
			{
				return ProcountorActivationWatchResult.Waiting;
			}
			catch (ProcountorApiException ex)
			{
				return End(current, ex.UserMessage);
			}
			catch (Exception ex)
			{
				AppLog.Error("[Procountor] Yhdistämisen tilakysely: " + ex.GetType().Name);
				return ProcountorActivationWatchResult.Waiting;
			}

			switch (status.State)
			{
				case ProcountorActivationState.Pending:
					return ProcountorActivationWatchResult.Waiting;

				case ProcountorActivationState.Completed:
					// Completed without a sealed payload cannot be finished on this machine, so
					// the link is ended rather than left waiting.
					if (!string.IsNullOrWhiteSpace(status.SealedResult))
					{
						var received = current with { SealedResult = status.SealedResult, ReceivedAt = _utcNow() };
						lock (_gate)
						{
							// Toinen kutsu ehti lopettaa tai korvata yhdistämisen.
							if (!ReferenceEquals(_current, current)) return ProcountorActivationWatchResult.None;
							_current = received;
							TrySave(received);
						}
						Changed?.Invoke(this, EventArgs.Empty);
						// The companies come from the status response itself; later polls open the
						// stored sealed result instead.
						return new ProcountorActivationWatchResult(ProcountorActivationWatchState.Approved, status.Companies);
					}
					return End(current, "Procountor-yhteyttä ei saatu noudettua. Aloita yhdistäminen uudelleen.");

				default:
					return End(current, status.Message ?? Expired);
			}
		}
		finally
		{
			_pollGate.Release();
		}
	}

	/// <summary>Avaa noudetun vastauksen yritykset, tai null, jos vastausta ei ole.</summary>
	public IReadOnlyList<ProcountorActivatedCompany>? ApprovedCompanies()
	{
		PendingProcountorActivation? current = Current;
		if (current is not { HasResult: true }) return null;
		return GartaRoProcountorActivationClient.OpenSealedResult(current.Start, current.SealedResult!);
	}

	/// <summary>
	/// Poistaa odottavan yhdistämisen ja asettaa lopetusilmoituksen.
	/// </summary>
	public void Finish(string? message = null)
	{
		lock (_gate)
		{
			EnsureLoaded();
			if (_current == null) return;
			_current = null;
			LastEndMessage = message;
			TrySave(null);
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Käyttäjän peruutus: tyhjentää paikallisen tilan ja yrittää perua yhdistämisen palvelussa.</summary>
	public async Task CancelAsync(System.Threading.CancellationToken ct)
	{
		PendingProcountorActivation? current = Current;
		if (current == null) return;

		// Local state is cleared before the service call, so the user sees the cancel at once even
		// if the remote cancel fails or hangs.
		Finish();
		try
		{
			await _service().CancelAsync(current.Start, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			AppLog.Error("[Procountor] Yhdistämisen peruutus: " + ex.GetType().Name);
		}
	}

	private ProcountorActivationWatchResult ApprovedResult(PendingProcountorActivation current)
	{
		IReadOnlyList<ProcountorActivatedCompany>? companies = GartaRoProcountorActivationClient.OpenSealedResult(current.Start, current.SealedResult!);
		// A result that fails to open or holds no companies ends the link, since the stored keys
		// cannot produce a usable approval.
		if (companies is not { Count: > 0 }) return End(current, "Hyväksyttyä Procountor-yhteyttä ei voitu avata tällä koneella. Aloita yhdistäminen uudelleen.");
		return new ProcountorActivationWatchResult(ProcountorActivationWatchState.Approved, companies);
	}

	private ProcountorActivationWatchResult End(PendingProcountorActivation current, string message)
	{
		lock (_gate)
		{
			// Ehkä käyttäjän keskeytys ehti ensin – ei lopeteta sitä, mitä ei enää ole.
			if (!ReferenceEquals(_current, current)) return ProcountorActivationWatchResult.None;
			_current = null;
			LastEndMessage = message;
			TrySave(null);
		}
		Changed?.Invoke(this, EventArgs.Empty);
		return new ProcountorActivationWatchResult(ProcountorActivationWatchState.Ended, Array.Empty<ProcountorActivatedCompany>(), message);
	}

	private bool IsStale(PendingProcountorActivation p)
	{
		DateTimeOffset now = _utcNow();
		// Before approval the link is stale once its own expiry passes; after approval the sealed
		// result is kept for ResultLifetime from receipt, e.g. received at 12:00 stays valid until
		// 12:00 seven days later.
		if (!p.HasResult) return now >= p.Start.ExpiresAt;
		// A stored result without a receipt time counts from the link's expiry instead, so it
		// never lives shorter than a week past that point.
		return now >= (p.ReceivedAt ?? p.Start.ExpiresAt) + PendingProcountorActivation.ResultLifetime;
	}

	private void EnsureLoaded()
	{
		if (_loaded) return;
		_loaded = true;
		// A load or parse failure is logged and treated as no pending link; _loaded stays true so
		// it is not retried on every access.
		try
		{
			_current = PendingProcountorActivation.TryParse(_load());
		}
		catch (Exception ex)
		{
			// Esim. profiilin lukuoikeus puuttuu – ilman tätä koko UI kaatuisi poikkeukseen.
			AppLog.Error("[Procountor] Odottavaa yhdistämistä ei voitu lukea: " + ex.GetType().Name);
			_current = null;
		}
	}

	/// <summary>Tallentaa tilan ja nielee epäonnistumisen – paikallisen tilan ylläpito</summary>
	private void TrySave(PendingProcountorActivation? value)
	{
		try
		{
			// A null value passes null to the save action, which clears the stored link.
			_save(value?.Serialize());
		}
		catch (Exception ex)
		{
			AppLog.Error("[Procountor] Odottavaa yhdistämistä ei voitu tallentaa: " + ex.GetType().Name);
		}
	}
}

/// <summary>Paluuarvon kätevyys</summary>
internal readonly record struct ProcountorHttpResult(System.Net.HttpStatusCode StatusCode, string Body)
{
	public bool IsNotFound => StatusCode == System.Net.HttpStatusCode.NotFound;
}
