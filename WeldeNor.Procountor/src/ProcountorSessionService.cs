/*
 * Wraps three Procountor calls: reading the session's company name, listing business partners, and
 * building the per-environment VAT status mapping. Each public overload that takes an HttpClient
 * builds a ProcountorApiConnection with the configured base URL, then hands off to an internal
 * overload or private worker. Partners are fetched page by page, first with the PERSON filter and
 * then unfiltered if the first filtered page answers 400 or 404. The pages are de-duplicated by id
 * and sorted. The VAT flow reuses a stored mapping unless a refresh is forced. Otherwise it tries
 * three endpoints in turn, classifies the parsed statuses and saves the result under the current
 * environment key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WeldeNor.Core;

namespace WeldeNor.Procountor
{
    /// <summary>
    /// Procountor-sessioon ja taustadatan (kumppanilista) haku. Kaikki pyynnöt kulkevat
    /// <see cref="ProcountorApiConnection"/>in kautta (transientit virheet, 401-refresh, lokitus).
    /// 
    /// Metodit ottavat julkisena API:na [HttpClient]-parametrin kuten ennenkin testeille;
    /// sisäinen väylä voidaan kytkeä myös suoraan [ProcountorApiConnection]in yli.
    /// </summary>
    public static class ProcountorSessionService
    {
        /// <summary>
        /// Operation label passed to SendAsync for every partner page request.
        /// </summary>
        private const string OpListPartners = "Kumppanien haku";

        /// <summary>
        /// This path already carries a query string, so GetPartnerPagesAsync appends paging with
        /// '&amp;' instead of '?'.
        /// </summary>
        private const string PersonPartnersPath = "/api/businesspartners?type=PERSON";
        private const string AllPartnersPath = "/api/businesspartners";

        /// <summary>
        /// Yrityksen nimen haku (GET /api/sessioninfo -> name).
        /// Tallentaa samalla session tunnisteet tukipyyntöä varten:
        /// base URL, suoran kirjautumisen tiedon, yrityksen tunnisteen ja ympäristöavaimen.
        /// </summary>
        public static async Task<string?> GetSessionCompanyNameAsync(
            HttpClient httpClient,
            IProcountorAuthService authService,
            CancellationToken cancellationToken = default)
        {
            // This overload turns every failure except cancellation into a null result, including
            // failures while building the connection. It logs only the exception type name, and
            // cancellation still reaches the caller.
            try
            {
                return await GetSessionCompanyNameAsync(
                    new ProcountorApiConnection(httpClient, authService, AppSettings.GetProcountorBaseUrl()),
                    authService, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ProcountorLog.Info("Yrityksen nimen haku epäonnistui: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Unlike the public overload, this one lets SendAsync errors and a JsonException from an
        /// unparsable body propagate.
        /// </summary>
        internal static async Task<string?> GetSessionCompanyNameAsync(
            ProcountorApiConnection api,
            IProcountorAuthService authService,
            CancellationToken cancellationToken)
        {
            ProcountorHttpResult response = await api
                .SendAsync(HttpMethod.Get, "/api/sessioninfo", null, "Yrityksen tietojen haku", cancellationToken)
                .ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(response.Body);
            JsonElement root = document.RootElement;

            // Session details are recorded before the name is inspected, so they are stored even
            // when the response carries no usable name.
            ProcountorSupportInfo.RecordSession(
                api.BaseUrl,
                ProcountorSupportInfo.GetDirectLogin(authService),
                ProcountorSupportInfo.ReadCompanyId(root),
                authService.EnvironmentKey);

            // A missing, null or non-string name, or a non-object root, yields null rather than an
            // error.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("name", out JsonElement name)
                && name.ValueKind == JsonValueKind.String)
            {
                return name.GetString();
            }

            return null;
        }

        /// <summary>
        /// Kumppanilistan haku (GET /api/businesspartners).
        /// Yritetään ensin sivutettu haku ?type=PERSON (size/page-sivutus).
        /// Jos Procountor ei tue tyyppirajausta (400 tai 404 ensimmäisellä sivulla),
        /// haetaan kaikki kumppanit sivutetusti ilman tyyppirajausta.
        /// Tulos järjestetään PERSON-tyyppiset ensin, sitten nimen mukaan.
        /// </summary>
        public static Task<IReadOnlyList<ProcountorPartner>> GetBusinessPartnersAsync(
            HttpClient httpClient,
            IProcountorAuthService authService,
            CancellationToken cancellationToken = default)
        {
            // There is no try/catch here, so partner failures reach the caller, unlike the
            // company-name wrapper.
            return GetBusinessPartnersAsync(
                new ProcountorApiConnection(httpClient, authService, AppSettings.GetProcountorBaseUrl()),
                cancellationToken);
        }

        internal static async Task<IReadOnlyList<ProcountorPartner>> GetBusinessPartnersAsync(
            ProcountorApiConnection api,
            CancellationToken cancellationToken)
        {
            // A null result means the PERSON filter was rejected on the first page. An empty list
            // is a valid answer and is returned without falling back.
            List<ProcountorPartner>? personPartners =
                await GetPartnerPagesAsync(api, PersonPartnersPath, filterMayBeUnsupported: true, cancellationToken)
                    .ConfigureAwait(false);
            if (personPartners != null)
            {
                return SortPartners(personPartners);
            }

            ProcountorLog.Info(
"Kumppanien haku: henkilörajausta (type=PERSON) ei tueta, haetaan kaikki kumppanit.");
            // In the unfiltered pass a 400 propagates and a 404 on the first page throws, instead
            // of yielding null.
            List<ProcountorPartner>? allPartners =
                await GetPartnerPagesAsync(api, AllPartnersPath, filterMayBeUnsupported: false, cancellationToken)
                    .ConfigureAwait(false)
                ?? new List<ProcountorPartner>();
            return SortPartners(allPartners);
        }

        /// <summary>
        /// Walks pages 0 to 49 of size 200, so at most 10,000 partners are collected. It returns
        /// null only when filterMayBeUnsupported is set and page 0 answers 400 or 404; otherwise it
        /// returns the collected list. Duplicate ids across pages keep their first occurrence.
        /// </summary>
        private static async Task<List<ProcountorPartner>?> GetPartnerPagesAsync(
            ProcountorApiConnection api,
            string basePath,
            bool filterMayBeUnsupported,
            CancellationToken cancellationToken)
        {
            List<ProcountorPartner> results = new();
            HashSet<int> seenIds = new();
            string? previousPageBody = null;

            // For example, "/api/businesspartners?type=PERSON" becomes
            // "/api/businesspartners?type=PERSON&" and "/api/businesspartners" becomes
            // "/api/businesspartners?".
            string url = basePath +
                (basePath.Contains('?') ? '&' : '?');

            const int size = 200;
            const int maxPages = 50;

            for (int page = 0; page < maxPages; page++)
            {
                // The invariant culture keeps the numbers plain, for example
                // "/api/businesspartners?size=200&page=3".
                string pagedUrl = string.Create(
                    CultureInfo.InvariantCulture,
                    $"{url}size={size}&page={page}");

                ProcountorHttpResult response;
                try
                {
                    // Because notFoundIsNull is passed, the 404 case is inspected below through
                    // response.IsNotFound.
                    response = await api.SendAsync(
                        HttpMethod.Get, pagedUrl, null, OpListPartners, cancellationToken,
                        notFoundIsNull: true).ConfigureAwait(false);
                }
                catch (ProcountorApiException ex)
                    when (filterMayBeUnsupported && page == 0 && ex.StatusCode == HttpStatusCode.BadRequest)
                {
                    // Only a 400 on the first page of a filtered pass is taken as an unsupported
                    // filter. A 400 on any later page, or in the unfiltered pass, propagates.
                    return null;
                }

                // A 404 after the first page ends the walk and keeps the partners already
                // collected.
                if (response.IsNotFound)
                {
                    if (page > 0)
                    {
                        break;
                    }

                    if (filterMayBeUnsupported)
                    {
                        return null;
                    }

                    // In the unfiltered pass a 404 on page 0 is fatal, and the status and body
                    // travel with the exception.
                    throw new ProcountorApiException(
"Kumppanien haku epäonnistui: Procountor ei löytänyt kumppanirekisteriä (404).",
                        response.StatusCode,
                        body: response.Body);
                }

                // Some servers ignore the page parameter and return the same page again. Comparing
                // the whole body with the previous page's body detects this and stops the loop
                // before duplicates pile up.
                if (previousPageBody is not null &&
                    string.Equals(previousPageBody, response.Body, StringComparison.Ordinal))
                {
                    break;
                }

                // Stored only after the comparison, so each page is checked against the page just
                // before it.
                previousPageBody = response.Body;

                // Logged while handling page 49; that page is still parsed and added before the
                // loop ends.
                if (page == maxPages - 1)
                {
                    ProcountorLog.Info(
                        $"Kumppanien haku: sivuraja {maxPages} saavutettu.");
                }

                PartnerPage parsedPage;
                try
                {
                    // JSON errors are rewrapped as ProcountorApiException with the status and
                    // body, so callers handle a single exception type.
                    parsedPage = ParsePartnerPage(response.Body);
                }
                catch (JsonException jex)
                {
                    throw new ProcountorApiException(
"Kumppanien haku epäonnistui: Procountorin vastausta ei voitu lukea.",
                        response.StatusCode, body: response.Body, innerException: jex);
                }

                // Counts only ids not seen on earlier pages; repeated ids add nothing here.
                int addedThisPage = 0;
                foreach (ProcountorPartner partner in parsedPage.Items)
                {
                    if (seenIds.Add(partner.Id))
                    {
                        results.Add(partner);
                        addedThisPage++;
                    }
                }

                // Any one condition stops the walk. emptyPage also catches a server that repeats
                // items under a different body, because no new ids get added. totalReached
                // compares the cumulative count against meta.totalCount. lastPage fires on a short
                // page: with pageSize 200 and 37 entries the walk stops.
                bool emptyPage = parsedPage.ItemCount == 0 || addedThisPage == 0;
                bool totalReached = parsedPage.TotalCount.HasValue && results.Count >= parsedPage.TotalCount.Value;
                bool lastPage = parsedPage.PageSize.HasValue && parsedPage.ItemCount < parsedPage.PageSize.Value;
                if (emptyPage || totalReached || lastPage)
                {
                    break;
                }
            }

            return results;
        }

        /// <summary>
        /// ItemCount counts every raw array entry, including entries skipped for a missing id, so
        /// short-page detection reflects what the server sent.
        /// </summary>
        internal sealed record PartnerPage(List<ProcountorPartner> Items, int ItemCount, int? TotalCount, int? PageSize);

        /// <summary>
        /// Accepts a bare array, or an object with a "results" or "data" array, and reads paging
        /// meta only in the object form. A blank body, or an object that
        /// ProcountorListParser.IsEmptyPage accepts, gives an empty page. Any other shape throws
        /// JsonException, as does invalid JSON from Parse.
        /// </summary>
        internal static PartnerPage ParsePartnerPage(string json)
        {
            // An empty page makes the caller's emptyPage check stop the walk.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new PartnerPage(new List<ProcountorPartner>(), 0, null, null);
            }

            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            JsonElement array;
            int? totalCount = null;
            int? pageSize = null;

            // && binds tighter than ||, so "data" is tried only when "results" is missing or not
            // an array. The out variable is overwritten by the later TryGetProperty.
            if (root.ValueKind == JsonValueKind.Array)
            {
                array = root;
            }
            else if (root.ValueKind == JsonValueKind.Object &&
                     (root.TryGetProperty("results", out array) && array.ValueKind == JsonValueKind.Array ||
                      root.TryGetProperty("data", out array) && array.ValueKind == JsonValueKind.Array))
            {
                // A bare array has no meta, so totalReached and lastPage never fire for it. Such a
                // walk ends on an empty or repeated page, a 404, or the page limit.
                if (root.TryGetProperty("meta", out JsonElement meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    totalCount = GetInt(meta, "totalCount");
                    pageSize = GetInt(meta, "pageSize");
                }
            }
            else if (root.ValueKind == JsonValueKind.Object && ProcountorListParser.IsEmptyPage(root))
            {
                return new PartnerPage(new List<ProcountorPartner>(), 0, null, null);
            }
            else
            {
                throw new JsonException("Kumppanilistassa ei ole taulukkoa (results/data).");
            }

            List<ProcountorPartner> results = new();
            int itemCount = 0;
            foreach (JsonElement element in array.EnumerateArray())
            {
                itemCount++;

                // Non-object entries and entries without an Int32 id are skipped but still counted
                // in itemCount.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!element.TryGetProperty("id", out JsonElement idElement) ||
                    idElement.ValueKind != JsonValueKind.Number ||
                    !idElement.TryGetInt32(out int id))
                {
                    continue;
                }

                // Name precedence is name, then companyName, then "firstName lastName" only when
                // both are strings, else the id as text. For example,
                // {"id":7,"firstName":"A","lastName":"B"} gives "A B", while an entry with only
                // firstName gives "7".
                string name = id.ToString(CultureInfo.InvariantCulture);
                if (element.TryGetProperty("name", out JsonElement nameEl) &&
                    nameEl.ValueKind == JsonValueKind.String)
                {
                    name = nameEl.GetString() ?? name;
                }
                else if (element.TryGetProperty("companyName", out JsonElement companyEl) &&
                         companyEl.ValueKind == JsonValueKind.String)
                {
                    name = companyEl.GetString() ?? name;
                }
                else if (element.TryGetProperty("firstName", out JsonElement fn) &&
                         fn.ValueKind == JsonValueKind.String &&
                         element.TryGetProperty("lastName", out JsonElement ln) &&
                         ln.ValueKind == JsonValueKind.String)
                {
                    name = $"{fn.GetString()} {ln.GetString()}".Trim();
                }

                // A missing or non-string type stays null, which sorts after PERSON.
                string? type = null;
                if (element.TryGetProperty("type", out JsonElement typeEl) &&
                    typeEl.ValueKind == JsonValueKind.String)
                {
                    type = typeEl.GetString();
                }

                results.Add(new ProcountorPartner(id, name, type));
            }

            return new PartnerPage(results, itemCount, totalCount, pageSize);
        }

        /// <summary>
        /// PERSON, matched case-insensitively, comes first, then name case-insensitively. OrderBy
        /// is stable, so equal names keep their fetch order.
        /// </summary>
        internal static IReadOnlyList<ProcountorPartner> SortPartners(IEnumerable<ProcountorPartner> partners)
        {
            return partners
                .OrderBy(p => string.Equals(p.Type, "PERSON", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns null when the property is missing, is not a number, or does not fit in Int32,
        /// for example 3.5.
        /// </summary>
        private static int? GetInt(JsonElement el, string name)
        {
            return el.TryGetProperty(name, out JsonElement e) &&
                   e.ValueKind == JsonValueKind.Number &&
                   e.TryGetInt32(out int value)
                       ? value
                       : null;
        }

        /// <summary>
        /// Procountorin kumppani: tunniste, näyttönimi ja tyyppi (esim. PERSON).
        /// </summary>
        public sealed record ProcountorPartner(int Id, string Name, string? Type);

        /// <summary>
        /// Varmistaa ympäristökohtaisen ALV-kartoituksen: hakee Procountorin ALV-statukset
        /// ja tallentaa kartoituksen, ellei se ole jo tallessa.
        /// </summary>
        public static Task<(bool ok, string? message)> EnsureVatStatusConfigAsync(
            HttpClient httpClient,
            IProcountorAuthService authService,
            CancellationToken cancellationToken = default)
        {
            // With no refresh forced, an existing stored mapping short-circuits the fetch.
            return FetchVatStatusConfigAsync(httpClient, authService, forceRefresh: false, cancellationToken);
        }

        /// <summary>
        /// Pakottaa uudelleenhaun, vaikka ympäristökohtainen ALV-kartoitus olisi jo tallessa.
        /// </summary>
        public static Task<(bool ok, string? message)> RefreshVatStatusConfigAsync(
            HttpClient httpClient,
            IProcountorAuthService authService,
            CancellationToken cancellationToken = default)
        {
            // Skips the stored-mapping check, so the endpoints are queried and the mapping saved
            // again.
            return FetchVatStatusConfigAsync(httpClient, authService, forceRefresh: true, cancellationToken);
        }

        /// <summary>
        /// Reports every failure except cancellation as (false, message). A success can still carry
        /// a message naming the VAT kinds that were not recognized.
        /// </summary>
        private static async Task<(bool ok, string? message)> FetchVatStatusConfigAsync(
            HttpClient httpClient,
            IProcountorAuthService authService,
            bool forceRefresh,
            CancellationToken cancellationToken)
        {
            try
            {
                // The mapping is loaded and saved under ProcountorEnvironment's key, not
                // authService.EnvironmentKey.
                string environmentKey = ProcountorEnvironment.GetCurrentEnvironmentKey();
                if (!forceRefresh)
                {
                    ProcountorVatStatusConfig current = ProcountorVatStatusConfigProvider.Load(environmentKey);
                    // A stored mapping counts as present with a nonzero domestic id and at least
                    // one status; zero EU or import ids do not force a refetch.
                    if (current.DomesticVatStatusId != 0 && current.Statuses.Count > 0)
                    {
                        return (true, null);
                    }
                }

                ProcountorApiConnection api =
                    new(httpClient, authService, AppSettings.GetProcountorBaseUrl());

                string? json = null;
                // Endpoints are tried in order, and only a 404 moves on to the next one. The first
                // other response is used even if its body is blank, and any thrown error goes to
                // the catch below.
                foreach (string path in new[] { "/api/vats/default", "/api/vats", "/api/vatstatuses" })
                {
                    ProcountorHttpResult response = await api
                        .SendAsync(HttpMethod.Get, path, null, "ALV-statusten haku", cancellationToken,
                            notFoundIsNull: true)
                        .ConfigureAwait(false);

                    if (response.IsNotFound)
                    {
                        continue;
                    }

                    json = response.Body;
                    break;
                }

                // Covers both all three endpoints answering 404 (json stays null) and a blank
                // body.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return (false, "Procountor ei palauttanut ALV-statuksia.");
                }

                // Invalid JSON throws a JsonException here, which the catch reports with the
                // generic prefix.
                List<ProcountorVatStatusItem>? items = ParseVatStatuses(json);
                if (items is null)
                {
                    return (false, "Procountorin vastauksessa ei ollut ALV-statuksia.");
                }

                if (items.Count == 0)
                {
                    return (false, "Procountorin ALV-statuslista on tyhjä.");
                }

                (ProcountorVatStatusConfig config, string? message) = BuildVatStatusConfig(items);
                ProcountorVatStatusConfigProvider.Save(config, environmentKey);
                return (true, message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // ProcountorApiException and ProcountorConfigurationException messages pass
                // through unchanged; any other exception gets a prefix.
                bool expected = ex is ProcountorApiException or ProcountorConfigurationException;
                return (false, expected ? ex.Message : "ALV-statusten haku epäonnistui: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks for a bare array, then "vatStatuses", "data" and "results", in that order. Null
        /// means no array was found, which the caller reports differently from an empty list.
        /// </summary>
        internal static List<ProcountorVatStatusItem>? ParseVatStatuses(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            JsonElement array;
            if (root.ValueKind == JsonValueKind.Array)
            {
                array = root;
            }
            else if (root.ValueKind == JsonValueKind.Object &&
                     root.TryGetProperty("vatStatuses", out array) &&
                     array.ValueKind == JsonValueKind.Array ||
                     root.ValueKind == JsonValueKind.Object &&
                     root.TryGetProperty("data", out array) &&
                     array.ValueKind == JsonValueKind.Array ||
                     root.ValueKind == JsonValueKind.Object &&
                     root.TryGetProperty("results", out array) &&
                     array.ValueKind == JsonValueKind.Array)
            {
                // array already assigned from TryGetProperty.
            }
            else
            {
                return null;
            }

            List<ProcountorVatStatusItem> results = new();
            foreach (JsonElement element in array.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Only entries with purchase explicitly false are dropped; entries with the field
                // missing or true are kept.
                if (element.TryGetProperty("purchase", out JsonElement purchase) &&
                    purchase.ValueKind == JsonValueKind.False)
                {
                    continue;
                }

                int id;
                // The "vatStatus" field is preferred over "id". An entry with neither as an Int32
                // is skipped.
                if (element.TryGetProperty("vatStatus", out JsonElement idEl) &&
                    idEl.ValueKind == JsonValueKind.Number &&
                    idEl.TryGetInt32(out int vatStatus))
                {
                    id = vatStatus;
                }
                else if (element.TryGetProperty("id", out JsonElement altId) &&
                         altId.ValueKind == JsonValueKind.Number &&
                         altId.TryGetInt32(out int aid))
                {
                    id = aid;
                }
                else
                {
                    continue;
                }

                string? name = null;
                string? description = null;
                if (element.TryGetProperty("name", out JsonElement nameEl) &&
                    nameEl.ValueKind == JsonValueKind.String)
                {
                    name = nameEl.GetString();
                }

                if (element.TryGetProperty("description", out JsonElement descEl) &&
                    descEl.ValueKind == JsonValueKind.String)
                {
                    description = descEl.GetString();
                }

                // The display name falls back from name to description to the id text, so it is
                // never null.
                results.Add(new ProcountorVatStatusItem
                {
                    Id = id,
                    Name = name ?? description ?? id.ToString(CultureInfo.InvariantCulture),
                    Description = description
                });
            }

            return results;
        }

        /// <summary>
        /// Reads statuses[0] when no domestic status is classified, so it relies on the non-empty
        /// list that FetchVatStatusConfigAsync guarantees.
        /// </summary>
        internal static (ProcountorVatStatusConfig config, string? message) BuildVatStatusConfig(
            List<ProcountorVatStatusItem> statuses)
        {
            // Kinds are tried in priority order, and for each kind the first status in list order
            // wins; 0 means none matched. For example, with EuGeneric at index 2 and EuServices at
            // index 5, the EU pick returns index 5's id.
            int Pick(VatStatusKind[] kinds)
            {
                foreach (VatStatusKind kind in kinds)
                {
                    ProcountorVatStatusItem? match = statuses
                        .FirstOrDefault(x => ProcountorVatStatusResolver.Classify(x) == kind);
                    if (match is not null)
                    {
                        return match.Id;
                    }
                }

                return 0;
            }

            int domestic = Pick(new[] { VatStatusKind.Domestic });
            int eu = Pick(new[] { VatStatusKind.EuServices, VatStatusKind.EuGeneric, VatStatusKind.EuGoods });
            int import = Pick(new[] { VatStatusKind.ImportGeneric, VatStatusKind.ImportServices, VatStatusKind.ImportGoods, VatStatusKind.OutsideEu });

            bool usedFallbackDomestic = false;
            // Only the domestic id falls back to the first status, and the fallback is flagged in
            // the message. EU and import ids stay 0.
            if (domestic == 0)
            {
                domestic = statuses[0].Id;
                usedFallbackDomestic = true;
            }

            ProcountorVatStatusConfig config = new()
            {
                Statuses = statuses,
                DomesticVatStatusId = domestic,
                EuVatStatusId = eu,
                ImportVatStatusId = import
            };

            List<string> missing = new();
            if (usedFallbackDomestic)
            {
                missing.Add("kotimaan ostot");
            }

            if (eu == 0)
            {
                missing.Add("EU-ostot");
            }

            if (import == 0)
            {
                missing.Add("tuonti");
            }

            // The mapping is saved and reported as ok even when this message is set. For example,
            // a domestic fallback with no import status lists "kotimaan ostot, tuonti".
            string? message = missing.Count == 0
                ? null
                : "Huom: ALV-statusta ei tunnistettu automaattisesti: " + string.Join(", ", missing) +
                  ". Tarkista ALV-statusten valinnat asetuksista.";

            return (config, message);
        }
    }
}
