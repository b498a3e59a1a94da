/*
 * Turns a receipt and its lines into one of two Procountor postings: a memo journal, with one
 * ENTRY per receipt line plus a balancing REVERSING_ENTRY on the payment method's liability
 * account, or an expense claim invoice (BILL_OF_CHARGES) that also records which account each row
 * should carry. Both paths first run ValidateCommon. Each line's VAT rate is then checked against
 * the rate table through SnapRate, and the line's account comes from its expense type name. Memo
 * naming follows the accounting period, which is the chosen override year and month or else the
 * purchase date's month. Once an expense claim has been booked, MatchExpenseRows pairs the booked
 * ENTRY rows with the saved row accounts, and ApplyExpenseRowAccounts writes those accounts back.
 * Configuration is fetched through the supplied factories only when an operation first needs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

internal sealed class ProcountorPostingBuilder
{
    /// <summary>
    /// Used only to format numbers and dates inside user-facing error messages, so 25.5 appears as
    /// "25,5" and dates as d.M.yyyy.
    /// </summary>
    private static readonly CultureInfo Fi = CultureInfo.GetCultureInfo("fi-FI");
    /// <summary>
    /// A line VAT percentage within ±0.05 counts as zero; for example 0.04 is treated as 0 %, but
    /// 0.06 is not.
    /// </summary>
    private const decimal ZeroTolerance = 0.05m;

    /// <summary>
    /// Each factory runs at most once, on the first access to Value, so the constructor itself
    /// reads no configuration.
    /// </summary>
    private readonly Lazy<ProcountorVatStatusConfig> _vatConfig;
    private readonly Lazy<PostingRulesConfig> _postingRules;
    private readonly IVatRateTable _rates;
    private readonly string _defaultAccount;

    public ProcountorPostingBuilder(
        Func<ProcountorVatStatusConfig> vatConfig,
        Func<PostingRulesConfig> postingRules,
        IVatRateTable rates,
        string defaultAccount)
    {
        // A null factory is rejected here, even though it is not invoked until later.
        _vatConfig = new(vatConfig ?? throw new ArgumentNullException(nameof(vatConfig)));
        _postingRules = new(postingRules ?? throw new ArgumentNullException(nameof(postingRules)));
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        // A blank default account falls back to "4000", and any other value is trimmed;
        // MapExpenseTypeToAccount returns it when a line's expense type name holds no account
        // number.
        _defaultAccount =
            string.IsNullOrWhiteSpace(defaultAccount) ? "4000" : defaultAccount.Trim();
    }

    /// <summary>
    /// The first read of this property invokes the VAT status config factory.
    /// </summary>
    public ProcountorVatStatusConfig VatConfig => _vatConfig.Value;

    /// <summary>
    /// Runs the checks both builders share and stops at the first failure, in this order: non-empty
    /// lines, EUR currency, purchase date, payment method (memo journal only), override period.
    /// </summary>
    public static void ValidateCommon(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (lines == null || lines.Count == 0)
            throw new ProcountorValidationException("Lisää kuittiin vähintään yksi rivi ennen tallennusta.");

        // A blank currency counts as EUR, and " eur " is normalised to "EUR", so it passes.
        var currency = string.IsNullOrWhiteSpace(receipt.Currency)
            ? "EUR"
            : receipt.Currency.Trim().ToUpperInvariant();
        if (currency != "EUR")
            throw new ProcountorValidationException("Kuitti on valuutassa " + currency +
                ". Muunna summat euroiksi ja valitse valuutaksi EUR ennen tallennusta.");

        RequirePurchaseDate(receipt);

        // The payment method is checked only for memo journal saves, because only the memo's
        // counter entry depends on it, through GetLiabilityAccount.
        if (receipt.SaveMode == SaveMode.MemoJournal)
        {
            var paymentError = PostingRules.PaymentMethodSelectionError(receipt.PaymentMethod);
            if (paymentError != null)
                throw new ProcountorValidationException(paymentError);
        }

        // The override year and month must be set together or not at all, with the month in 1–12
        // and the year in 2000–2100; a year of 2024 with no month fails, and so does month 13.
        var invalidPeriod =
            (receipt.OverridePeriodYear.HasValue != receipt.OverridePeriodMonth.HasValue) ||
            (receipt.OverridePeriodMonth is { } om && (om is < 1 or > 12)) ||
            (receipt.OverridePeriodYear is { } oy && (oy is < 2000 or > 2100));
        if (invalidPeriod)
            throw new ProcountorValidationException("Valittu kausi ei kelpaa. Valitse kausi uudelleen.");
    }

    /// <summary>Ostopäivä on pakollinen.</summary>
    public static DateTime RequirePurchaseDate(ReceiptData receipt)
    {
        // The time part is dropped, so period checks and formatted dates rely on the calendar day
        // alone.
        if (receipt.PurchaseDate is not { } date)
            throw new ProcountorValidationException(
                "Ostopäivä puuttuu. Lisää kuitin ostopäivä ennen tallennusta.");
        return date.Date;
    }

    /// <summary>
    /// Valitun kauden vuosi ja kuukausi ovat kirjauskausi. Ilman valittua kautta
    /// kirjauskausi on ostopäivän vuosi ja kuukausi.
    /// </summary>
    public static (int Year, int Month) GetPeriod(ReceiptData receipt)
    {
        // The override is used only when both parts are present; a half-set override falls through
        // to the purchase date here, while ValidateCommon rejects it.
        if (receipt.OverridePeriodYear.HasValue && receipt.OverridePeriodMonth.HasValue)
            return (receipt.OverridePeriodYear.Value, receipt.OverridePeriodMonth.Value);

        // Throws when there is no override period and no purchase date.
        var purchaseDate = RequirePurchaseDate(receipt);
        return (purchaseDate.Year, purchaseDate.Month);
    }

    /// <summary>Uuden muistion päivä: Kuitin päivä, jos se kuuluu valittuun kauteen; muuten
    /// valitun kauden ensimmäinen päivä.</summary>
    public static DateTime GetNewMemoDate(ReceiptData receipt)
    {
        // For a purchase on 2024-03-15 with an override of 2024-02, the result is 2024-02-01; with
        // no override it is 2024-03-15 itself.
        var purchaseDate = RequirePurchaseDate(receipt);
        var (year, month) = GetPeriod(receipt);
        if (purchaseDate.Year != year || purchaseDate.Month != month)
            return new DateTime(year, month, 1);
        return purchaseDate;
    }

    /// <summary>
    /// Invariant culture keeps the yyyy-MM-dd form the same whatever the current culture is.
    /// </summary>
    public static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Muistiotositteen nimi: "P2A VVVV-KK".</summary>
    public static string MemoName(int year, int month)
        => string.Create(CultureInfo.InvariantCulture, $"P2A {year:D4}-{month:D2}");

    /// <summary>Aikaisemman ohjelmaversion muistiotositteen nimi.</summary>
    public static string LegacyMemoName(int year, int month)
        => string.Create(CultureInfo.InvariantCulture, $"WeldeNor Memo {year:D4}-{month:D2}");

    /// <summary>Käteisellä maksetulle kuitille luodaan oma muistio "P2A VVVV-KK-PP käteinen",
    /// eikä sitä yhdistetä kuukausimuistioon. Tunnistaminen maksutavasta.</summary>
    public static bool IsCashPayment(ReceiptData receipt)
        => string.Equals(receipt.PaymentMethod?.Trim(), "CASH",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Muistion kohde: nimi, aiemman version nimi ja tunniste.
    /// </summary>
    public static MemoTarget GetMemoTarget(ReceiptData receipt)
    {
        // Computed first because the monthly branch needs it, and so does the cash branch when the
        // purchase date is missing.
        var (year, month) = GetPeriod(receipt);

        if (IsCashPayment(receipt))
        {
            // A cash receipt gets a memo of its own for each day, such as name "P2A 2024-03-15
            // käteinen" with key "Cash:2024-03-15" and no legacy name; with no purchase date, the
            // first day of the period is used.
            string cashDate = FormatDate(receipt.PurchaseDate is not null
                ? GetNewMemoDate(receipt) : new DateTime(year, month, 1));
            return new MemoTarget(
                "P2A " + cashDate + " käteinen",
                null,
                "Cash:" + cashDate);
        }

        // A non-cash receipt goes to the monthly memo; the legacy name lets a memo created under
        // the older "WeldeNor Memo" naming be matched too, and the key takes the form
        // "Memo:2024-03".
        string name = MemoName(year, month);
        string legacy = LegacyMemoName(year, month);
        return new MemoTarget(name, legacy,
            string.Create(CultureInfo.InvariantCulture, $"Memo:{year:D4}-{month:D2}"));
    }

    /// <summary>Pyöristys kahden desimaalin tarkkuuteen.</summary>
    public static decimal Round2(decimal value) => ReceiptRounding.Round2(value);

    /// <summary>
    /// Muistiorivit: kuittirivit kirjauksina ja vastakirjaus maksutavan velkatilille.
    /// </summary>
    public MemoPosting BuildMemoTransactions(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines,
        int startLineNumber = 1)
    {
        // Validation runs before any configuration is read, so bad input fails first.
        ValidateCommon(receipt, lines);
        var date = RequirePurchaseDate(receipt);
        var vat = VatConfig;
        // Called before any line is built; its return value is not used here.
        ProcountorVatStatusResolver.RequireDomestic(vat);

        var vendor = VendorLabel(receipt, "Kuitti");
        var transactions = new List<TransactionDto>();
        decimal total = 0m;
        // A start number below 1 is clamped to 1, and the number goes up by one for each receipt
        // line in the descriptions.
        var lineNo = Math.Max(1, startLineNumber);

        foreach (var line in lines)
        {
            // The receipt line amount is handled as a net amount rounded to two decimals.
            decimal netAmount = Round2(line.Amount);
            var (status, rate) = ResolveLineVat(receipt, line, date, vat);
            // A line counts as reverse charge only when its resolved rate is positive and its
            // status classifies as a reverse charge kind; such a line is written with VAT percent
            // 0 while keeping the resolved status.
            bool reverseCharge = rate > 0m && ProcountorVatStatusResolver.IsReverseChargeKind(
                ProcountorVatStatusResolver.ClassifyId(vat, status));
            // The gross amount depends on whether the line is reverse charge.
            decimal lineGross = ReceiptRounding.LineGross(netAmount, rate, reverseCharge);
            decimal transactionVatPercent = reverseCharge ? 0m : rate;
            // The sum of line gross amounts becomes the negative counter entry; for lines with
            // gross 12.40 and 5.00, the reversing entry is -17.40.
            total += lineGross;
            var account = MapExpenseTypeToAccount(line);
            var txn = new TransactionDto
            {
                TransactionType = "ENTRY",
                Account = account,
                AccountingValue = netAmount,
                VatPercent = transactionVatPercent,
                VatStatus = status,
                VatType = "PURCHASE",
            };
            // Vähennyskelvottoman tilin rivillä ALV:n vähennysprosentti on 0.
            bool nonDeductible = rate > 0m && IsVatNonDeductible(account);
            // Null leaves the deduction percent unset; 0 is written only for a positive rate on an
            // account flagged as VAT non-deductible in the posting rules.
            txn.VatDeductionPercent = nonDeductible ? 0m : null;
            txn.Description = LineDescription(lineNo, vendor, line.Description);
            transactions.Add(txn);
            lineNo++;
        }

        // A single balancing line on the liability account for the payment method, with VAT 0,
        // appended after all entries.
        transactions.Add(new TransactionDto
        {
            TransactionType = "REVERSING_ENTRY",
            Account = GetLiabilityAccount(receipt),
            AccountingValue = -total,
            VatPercent = 0m,
            Description = vendor
        });

        return new MemoPosting(transactions, total);
    }

    /// <summary>
    /// Kuittirivin ALV-status ja -kanta kuitin ALV-käsittelyn mukaan.
    /// </summary>
    private (int Status, decimal Rate) ResolveLineVat(
        ReceiptData receipt, ReceiptLine line, DateTime date, ProcountorVatStatusConfig cfg)
    {
        // Valittu status korvaa automaattisen valinnan.
        int? selected = receipt.VatStatusId is > 0 ? receipt.VatStatusId : null;

        // Wherever the code below uses selected, a positive status ID chosen on the receipt takes
        // the place of the automatic resolution.
        switch (receipt.VatTreatment)
        {
            // Foreign VAT that cannot be deducted: every line must be at zero VAT, and the rate is
            // always 0.
            case ReceiptVatTreatment.ForeignNonDeductible:
                RequireZeroRate(line,
                    "Kuitin ulkomainen ALV ei ole vähennettävissä, joten rivit kirjataan verollisina summina ALV 0 %.");
                return (selected ?? ProcountorVatStatusResolver.ResolveForeignVatNonDeductible(
                    cfg, receipt.VendorCountry), 0m);

            case ReceiptVatTreatment.OutsideEu:
            {
                // An outside-EU purchase likewise requires zero-VAT lines and posts at rate 0.
                RequireZeroRate(line,
                    "EU:n ulkopuolinen ostos kirjataan ilman Suomen ALV:tä (ALV 0 %).");
                return (selected ?? ProcountorVatStatusResolver.ResolveOutsideEu(cfg), 0m);
            }

            case ReceiptVatTreatment.InternationalServiceReverseCharge:
            {
                // Nollarivillä käytetään yleistä kantaa; valitulla statuksella kanta on statuksen kanta.
                decimal rate = Math.Abs(line.VatPercent) <= ZeroTolerance
                    ? _rates.GetGeneralRate(date)
                    : SnapRate(line.VatPercent, date);
                // A zero line uses the general rate on the purchase date, and any other line uses
                // its snapped rate; that rate drives automatic status resolution.
                int status = selected ?? ProcountorVatStatusResolver.ResolveInternationalServiceReverseCharge(cfg, rate);
                decimal intServiceRate;
                // Whether chosen or resolved, the status must exist in the config, classify as
                // international services reverse charge and carry a positive named rate; otherwise
                // the save is refused.
                var isStatus = cfg.Statuses.FirstOrDefault(s => s.Id == status);
                if (isStatus == null ||
                    ProcountorVatStatusResolver.Classify(isStatus) != VatStatusKind.InternationalServicesReverseCharge ||
                    ProcountorVatStatusResolver.NamedRate(isStatus) is not { } nr ||
                    nr <= 0m)
                {
                    throw new ProcountorValidationException(
                        "Valitse kansainvälisen palvelukaupan Käännetty verovelvollisuus -status tai Automaattinen.");
                }
                intServiceRate = nr;
                // When the user chose the status, the status's named rate replaces the rate taken
                // from the line, after snapping it to a rate valid on the date.
                if (selected != null)
                    rate = SnapRate(intServiceRate, date);
                return (status, rate);
            }

            case ReceiptVatTreatment.EuReverseCharge:
            {
                // Nollarivillä käytetään ostopäivän yleistä kantaa.
                decimal rate = Math.Abs(line.VatPercent) <= ZeroTolerance
                    ? _rates.GetGeneralRate(date)
                    : SnapRate(line.VatPercent, date);
                // If a non-zero line snaps to 0, the general rate is used instead, because reverse
                // charge needs a positive rate.
                if (rate <= 0m)
                    rate = _rates.GetGeneralRate(date);
                var euStatus = selected ?? ProcountorVatStatusResolver.ResolveEuReverseCharge(cfg, rate, receipt.PurchaseType);
                // The status, chosen or resolved, must classify as an EU reverse charge kind.
                if (!ProcountorVatStatusResolver.IsEuReverseChargeKind(ProcountorVatStatusResolver.ClassifyId(cfg, euStatus)))
                    throw new ProcountorValidationException(
                        "Valittu ALV-status ei sovi EU-ostoon käännetyllä verovelvollisuudella. Valitse ALV-statukseksi EU-osto tai \"Automaattinen\".");
                return (euStatus, rate);
            }

            case ReceiptVatTreatment.Domestic:
            {
                // Domestic lines keep their own snapped rate; with no chosen status, the domestic
                // status from the config is used.
                var domRate = SnapRate(line.VatPercent, date);
                return (selected ?? ProcountorVatStatusResolver.RequireDomestic(cfg), domRate);
            }

            default: // Unresolved: kanta haarautuu rivin ALV-prosentin mukaan
            {
                // Unresolved treatment: the status is picked automatically from the vendor country
                // and the snapped line rate.
                var autoRate = SnapRate(line.VatPercent, date);
                return (selected ?? ProcountorVatStatusResolver.ResolveAuto(cfg, receipt.VendorCountry, autoRate),
                    autoRate);
            }
        }
    }

    /// <summary>
    /// Kululasku kuittiriveistä.
    /// </summary>
    public InvoiceRequest BuildExpenseInvoice(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines)
        => BuildExpenseClaim(receipt, lines).Request;

    /// <summary>
    /// Kululasku sekä rivikohtaiset tilit, joiden avulla kirjatun tositteen rivit
    /// voidaan yhdistää alkuperäisiin kuittiriveihin.
    /// </summary>
    public ExpenseClaimPosting BuildExpenseClaim(
        ReceiptData receipt,
        IReadOnlyList<ReceiptLine> lines)
    {
        // The same shared validation as the memo path; the purchase date becomes both the invoice
        // date and the due date.
        ValidateCommon(receipt, lines);
        var date = RequirePurchaseDate(receipt);
        // Kululaskulle ei voi valita ALV-statusta, joten käännetyn verovelvollisuuden
        // ostot tallennetaan muistiotositteena.
        if (receipt.VatTreatment is ReceiptVatTreatment.EuReverseCharge or ReceiptVatTreatment.InternationalServiceReverseCharge)
            throw new ProcountorValidationException(
                "Käännetyn verovelvollisuuden ostoa ei voi tallentaa kululaskuna, koska kululaskulle ei voi valita ALV-statusta. " +
                "Tallenna kuitti muistiotositteena.");

        // This is the first read of the posting rules, after the reverse-charge treatments have
        // already been rejected.
        var rules = _postingRules.Value;
        // A missing or non-positive recipient ID is a configuration error, not a receipt error, so
        // the exception type differs.
        if (!rules.DefaultExpensePartnerId.HasValue || rules.DefaultExpensePartnerId.Value <= 0)
            throw new ProcountorConfigurationException(
                "Valitse kululaskun saaja (työntekijä) asetuksista ennen ensimmäistä kululaskua.");

        var invoiceDate = FormatDate(date);
        var vendor = VendorLabel(receipt, "Kululasku");

        // The claim is created unfinished and is not sent.
        var request = new InvoiceRequest
        {
            Type = "BILL_OF_CHARGES",
            Status = "UNFINISHED",
            Date = invoiceDate,
            PartnerId = rules.DefaultExpensePartnerId.Value,
            DiscountPercent = 0m,
            InvoiceChannel = "NO_SENDING",
            Language = "FINNISH",
        };
        request.CounterParty.CounterPartyAddress.Name = vendor;
        request.PaymentInfo.PaymentMethod = "OTHER";
        request.PaymentInfo.Currency = "EUR";
        request.PaymentInfo.CurrencyRate = 1m;
        request.PaymentInfo.DueDate = invoiceDate;
        // Rows are booked one by one, and unit prices are net amounts.
        request.ExtraInfo.AccountingByRow = true;
        request.ExtraInfo.UnitPricesIncludeVat = false;
        // The bank account is set only when the configured value is non-blank after trimming.
        var bankAccount = rules.DefaultExpenseBankAccount?.Trim();
        if (!string.IsNullOrWhiteSpace(bankAccount))
            request.PaymentInfo.BankAccount = new InvoiceBankAccountDto { AccountNumber = bankAccount };

        var rowAccounts = new List<ExpenseRowAccount>();
        var lineNo = 1;
        foreach (var line in lines)
        {
            decimal rate;
            // Reverse-charge treatments were rejected above, so the default covers Domestic and
            // Unresolved lines, which use the snapped line rate.
            switch (receipt.VatTreatment)
            {
                case ReceiptVatTreatment.ForeignNonDeductible:
                    RequireZeroRate(line,
                        "Kuitin ulkomainen ALV ei ole vähennettävissä, joten rivit kirjataan verollisina summina ALV 0 %.");
                    rate = 0m;
                    break;
                case ReceiptVatTreatment.OutsideEu:
                    RequireZeroRate(line,
                        "EU:n ulkopuolinen ostos kirjataan ilman Suomen ALV:tä (ALV 0 %).");
                    rate = 0m;
                    break;
                default:
                    rate = SnapRate(line.VatPercent, date);
                    break;
            }
            var account = MapExpenseTypeToAccount(line);
            // The net amount, rounded to two decimals, serves as the unit price of a row with
            // quantity 1.
            decimal unitPrice = Round2(line.Amount);
            // Vähennyskelvottoman tilin rivi kirjataan verollisena summana ALV 0 %.
            if (rate > 0m && IsVatNonDeductible(account))
            {
                // On a non-deductible account, the row carries the line's gross amount at VAT 0 %,
                // so no VAT is deducted.
                unitPrice = ReceiptRounding.LineGross(unitPrice, rate, paidAmountExcludesVat: false);
                rate = 0m;
            }
            request.InvoiceRows.Add(new InvoiceRowDto
            {
                Product = LineDescription(lineNo, vendor, line.Description),
                Quantity = 1m,
                Unit = "PIECE",
                UnitPrice = unitPrice,
                DiscountPercent = 0m,
                VatPercent = rate
            });
            // Rivinumero = kuittirivin paikka.
            rowAccounts.Add(new ExpenseRowAccount(lineNo, account, unitPrice, rate));
            // The row number matches the "001 " prefix of the row description, which
            // OrderByLineNumber later reads back.
            lineNo++;
        }

        // Each saved row account holds the row number, account, posted unit price and rate that
        // MatchExpenseRows compares against.
        return new ExpenseClaimPosting(request, rowAccounts);
    }

    /// <summary>
    /// Yhdistää kirjatun kululaskutositteen ENTRY-rivit kululaskun riveihin.
    /// Jos rivit eivät vastaa lukumäärältään, summaltaan tai ALV-prosentiltaan
    /// toisiaan, palautetaan syy eikä yhtään paria.
    /// </summary>
    public static ExpenseAccountMatch MatchExpenseRows(
        IReadOnlyList<TransactionDto> transactions,
        IReadOnlyList<ExpenseRowAccount> rows)
    {
        // Null transactions count as an empty list; only the ENTRY rows, matched
        // case-insensitively, are compared.
        ArgumentNullException.ThrowIfNull(rows);
        var entries = (transactions ?? Array.Empty<TransactionDto>())
            .Where(t => string.Equals(t.TransactionType, "ENTRY", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Mismatches are returned as a reason text with no pairs, rather than thrown.
        if (entries.Count == 0 || rows.Count == 0)
            return new ExpenseAccountMatch(null, "tositteella ei ole kirjausrivejä");
        // The counts must be equal, so the index-based pairing below stays within range.
        if (entries.Count != rows.Count)
            return new ExpenseAccountMatch(null,
                string.Create(CultureInfo.InvariantCulture,
                    $"kirjausrivejä {entries.Count}, kululaskun rivejä {rows.Count}"));

        // Järjestys rivinumeroiden mukaan, jos se saadaan kuvauksista; muuten tositteen järjestys.
        var ordered = OrderByLineNumber(entries, rows) ?? entries;

        var pairs = new List<(TransactionDto, ExpenseRowAccount)>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var t = ordered[i];
            var row = rows[i];
            // Amounts are compared after rounding to two decimals, while the VAT percent must
            // match exactly; one mismatch discards every pair.
            if (ReceiptRounding.Round2(t.AccountingValue) != ReceiptRounding.Round2(row.NetAmount)
                || t.VatPercent != row.VatPercent)
                return new ExpenseAccountMatch(null,
                    string.Create(CultureInfo.InvariantCulture,
                        $"rivin {row.RowNumber} summa tai ALV-prosentti ei täsmää"));
            pairs.Add((t, row));
        }
        // Pairs are returned only when every row matched.
        return new ExpenseAccountMatch(pairs, null);
    }

    /// <summary>
    /// Asettaa yhdistettyjen kirjausrivien tilit kululaskun rivien tileiksi ja
    /// palauttaa muutettujen rivien määrän.
    /// </summary>
    public static int ApplyExpenseRowAccounts(ExpenseAccountMatch match)
    {
        // Refuses a failed match, so accounts are never rewritten from a partial pairing.
        if (match?.Pairs == null)
            throw new ArgumentException("Rivejä ei voitu yhdistää, joten tilejä ei saa muuttaa.", nameof(match));

        int changed = 0;
        foreach (var (transaction, row) in match.Pairs)
        {
            // The booked account is trimmed and compared ordinally; only rows that differ are
            // updated and counted.
            if (!string.Equals(transaction.Account?.Trim(), row.Account, StringComparison.Ordinal))
            {
                transaction.Account = row.Account;
                changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// Palauttaa kirjausrivien järjestyksen kululaskun rivinumeroiden mukaan, jos
    /// jokaisen kirjausrivin kuvauksen alussa on yksikäsitteinen rivinumero ("012 ").
    /// </summary>
    private static List<TransactionDto>? OrderByLineNumber(
        List<TransactionDto> entries, IReadOnlyList<ExpenseRowAccount> rows)
    {
        // Maps each entry's leading row number to that entry.
        var byLine = new Dictionary<int, TransactionDto>();
        foreach (var entry in entries)
        {
            // Reads 1–6 digits followed by whitespace at the start, the form LineDescription
            // produces ("001 Myyjä: ...").
            var m = System.Text.RegularExpressions.Regex.Match(entry.Description ?? string.Empty, @"^(\d{1,6})\s");
            // Any entry with no number, or a number already seen, aborts the whole ordering, and
            // the caller keeps the booking order.
            if (!m.Success
                || !int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out int lineNo)
                || !byLine.TryAdd(lineNo, entry))
                return null;
        }
        var ordered = new List<TransactionDto>(rows.Count);
        foreach (var row in rows)
        {
            // Every row number must have an entry; descriptions "002 A" and "001 B" with rows 1
            // and 2 give the order B, A.
            if (!byLine.TryGetValue(row.RowNumber, out var entry))
                return null;
            ordered.Add(entry);
        }
        return ordered;
    }

    /// <summary>Kululaskun arvioitu verollinen loppusumma.</summary>
    public static decimal ExpenseGrossTotal(InvoiceRequest request)
        => request.InvoiceRows.Sum(r => ReceiptRounding.LineGross(r.UnitPrice * r.Quantity, r.VatPercent, false));

    // Kanta sovitetaan ostopäivänä voimassa olevaan kantaan; muuten virhe.
    public decimal SnapRate(decimal vatPercent, DateTime date)
    {
        // Nollakanta säilyy, jos se on voimassa ostopäivänä.
        if (Math.Abs(vatPercent) <= ZeroTolerance && _rates.GetRatesForDate(date).Contains(0m))
            return 0m;
        // Any non-zero value, or zero on a date with no zero rate, must snap to a rate in the
        // table for that date.
        if (_rates.TrySnapToRate(vatPercent, date, out var snapped))
            return snapped;
        // The error lists that day's valid rates in Finnish format, such as "0 %, 14 %, 25,5 %".
        var allowed = string.Join(", ", _rates.GetRatesForDate(date).Select(r => r.ToString("0.##", Fi) + " %"));
        throw new ProcountorValidationException(
            $"ALV-kanta {vatPercent.ToString("0.##", Fi)} % ei ole voimassa ostopäivänä " +
            $"{date.ToString("d.M.yyyy", Fi)}. Sallitut: {allowed}.");
    }

    /// <summary>
    /// Used by the zero-VAT treatments; the message adds the line's actual rate to the reason for
    /// the treatment.
    /// </summary>
    private static void RequireZeroRate(ReceiptLine line, string reason)
    {
        if (Math.Abs(line.VatPercent) > ZeroTolerance)
            throw new ProcountorValidationException(
                reason + " Rivillä on kuitenkin ALV " + line.VatPercent.ToString("0.##", Fi) +
                " %. Korjaa rivit tai valitse kuitille toinen ALV-käsittely.");
    }

    /// <summary>
    /// Tili kulutyypin nimestä (ensimmäinen vähintään nelinumeroinen luku);
    /// muuten oletustili.
    /// </summary>
    private string MapExpenseTypeToAccount(ReceiptLine line)
    {
        // A blank expense type name goes straight to the default account.
        if (!string.IsNullOrWhiteSpace(line.ExpenseTypeName))
        {
            // Takes the first standalone run of four or more digits: "Matkakulut 7200" gives
            // "7200", but "A7200" or "Tili 123" gives the default account.
            var match = System.Text.RegularExpressions.Regex.Match(
                line.ExpenseTypeName, @"\b(\d{4,})\b");
            if (match.Success)
                return match.Groups[1].Value;
        }
        return _defaultAccount;
    }

    /// <summary>
    /// The account code is compared exactly and case-sensitively with the configured expense type
    /// accounts.
    /// </summary>
    private bool IsVatNonDeductible(string account) =>
        _postingRules.Value.ExpenseTypeAccounts.Any(a =>
            a.AccountCode == account && a.IsVatNonDeductible);

    /// <summary>
    /// Checks the payment method again, because the memo path depends on it even when called
    /// outside ValidateCommon.
    /// </summary>
    private string GetLiabilityAccount(ReceiptData receipt)
    {
        var paymentMethod = receipt.PaymentMethod?.Trim();
        var paymentMethodError = PostingRules.PaymentMethodSelectionError(paymentMethod);
        if (paymentMethodError != null)
            throw new ProcountorValidationException(paymentMethodError);

        // The rule is found by a case-insensitive match on the trimmed payment method.
        var rule = !string.IsNullOrEmpty(paymentMethod)
            ? _postingRules.Value.PaymentMethods.FirstOrDefault(r => string.Equals(r.PaymentMethod, paymentMethod, StringComparison.OrdinalIgnoreCase))
            : null;

        // A configured non-blank liability account wins, trimmed; otherwise the built-in default
        // for that payment method is used.
        if (!string.IsNullOrWhiteSpace(rule?.LiabilityAccount))
            return rule.LiabilityAccount.Trim();

        return PostingRules.GetDefaultLiabilityAccount(paymentMethod);
    }

    /// <summary>
    /// A blank vendor name falls back to the label for the document type, "Kuitti" or "Kululasku".
    /// </summary>
    private static string VendorLabel(ReceiptData receipt, string fallback)
        => string.IsNullOrWhiteSpace(receipt.VendorName) ? fallback : receipt.VendorName.Trim();

    /// <summary>"001 Myyjä: rivin kuvaus".</summary>
    private static string LineDescription(int lineNumber, string vendorLabel, string description)
    {
        var detail = string.IsNullOrWhiteSpace(description)
            ? vendorLabel
            : vendorLabel + ": " + description.Trim();
        return string.Create(CultureInfo.InvariantCulture, $"{lineNumber:D3} {detail}");
    }
}
