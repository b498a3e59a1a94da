/*
 * Adjusts receipt lines by single cents so that the sum of their rounded gross amounts matches a
 * printed receipt total. Each line's net is rounded to cents, VAT is applied, and the result is
 * rounded again, so summed line grosses can drift a cent or two from the printed figure.
 * ReconcileToPrintedTotal lists one-cent net shifts on eligible lines and tries every single shift
 * and every pair on two different lines whose gross changes add up to the gap. It ranks these
 * plans by PlanCost and returns copies with the winning nets, or the input list itself when
 * nothing qualifies.
 */
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Rivien nettosummien pyöristys ja sovitus kuittiin tulostettuun loppusummaan.
/// </summary>
public static class ReceiptRounding
{
    /// <summary>
    /// Kuinka monen rivin nettosummaa sovitus enintään muuttaa.
    /// </summary>
    public const int MaxAdjustedLines = 2;

    /// <summary>
    /// Pienin rahayksikkö (sentti).
    /// </summary>
    public const decimal Cent = 0.01m;

    /// <summary>
    /// Midpoints go away from zero, so 1.005 becomes 1.01 and -1.005 becomes -1.01.
    /// </summary>
    public static decimal Round2(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Maksettuun summaan ei sisälly arvonlisäveroa.
    /// </summary>
    public static bool PaidAmountExcludesVat(ReceiptVatTreatment treatment) =>
        treatment is ReceiptVatTreatment.NoVatReverseCharge or ReceiptVatTreatment.NoVatNonTaxable;

    /// <summary>
    /// Rivin verollinen summa. Nettosumma pyöristetään ensin sentteihin.
    /// </summary>
    public static decimal LineGross(decimal net, decimal vatPercent, ReceiptVatTreatment treatment)
        => LineGross(net, vatPercent, PaidAmountExcludesVat(treatment));

    /// <summary>
    /// VAT is applied to the already rounded net and the product is rounded again. For example, a
    /// net of 8.074 becomes 8.07, which at 24 % gives 10.0068, returned as 10.01.
    /// </summary>
    public static decimal LineGross(decimal net, decimal vatPercent, bool paidAmountExcludesVat)
    {
        decimal rounded = Round2(net);
        return paidAmountExcludesVat
            ? rounded
            : Round2(rounded * (1m + vatPercent / 100m));
    }

    /// <summary>
    /// Rivien verollisten summien yhteissumma.
    /// </summary>
    public static decimal GrossTotal(IEnumerable<ReceiptLine> lines, ReceiptVatTreatment treatment)
        => lines.Sum(l => LineGross(l.Amount, l.VatPercent, treatment));

    /// <summary>
    /// Veroton summa verollisesta summasta ja ALV-prosentista.
    /// </summary>
    public static decimal NetFromGross(decimal gross, decimal vatPercent)
        => Round2(Round2(gross) / (1m + vatPercent / 100m));

    /// <summary>
    /// Suurin sovitettava ero: sentti pyöristettävää riviä kohden, enintään kaksi senttiä.
    /// </summary>
    public static decimal MaxReconcilableDifference(int roundedLineCount)
        => Cent * Math.Min(MaxAdjustedLines, Math.Max(1, roundedLineCount));

    /// <summary>
    /// Siirtää yhden tai kahden rivin nettosummaa sentillä, jotta rivien verollinen
    /// summa täsmää kuitin loppusummaan. Jos sopivaa siirtoa ei löydy, rivit
    /// palautetaan sellaisinaan.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> ReconcileToPrintedTotal(
        IReadOnlyList<ReceiptLine> lines,
        decimal? printedGrossTotal,
        ReceiptVatTreatment treatment,
        IReadOnlyList<decimal>? unroundedAmounts = null,
        IReadOnlyList<decimal?>? printedLineGross = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Both optional lists are indexed in parallel with lines, so a length mismatch throws even
        // before the empty or no-total early exits.
        if (unroundedAmounts is not null && unroundedAmounts.Count != lines.Count)
            throw new ArgumentException(
                "Pyöristämättömiä summia on oltava yhtä monta kuin rivejä.", nameof(unroundedAmounts));
        if (printedLineGross is not null && printedLineGross.Count != lines.Count)
            throw new ArgumentException(
                "Kuitin rivisummia on oltava yhtä monta kuin rivejä.", nameof(printedLineGross));
        if (lines.Count == 0 || printedGrossTotal is not { } printed)
            return lines;

        decimal target = Round2(printed);
        // With no VAT in the paid amount, a line's gross is just its rounded net, so there is no
        // VAT rounding to correct and the lines come back unchanged.
        if (PaidAmountExcludesVat(treatment))
            return lines;
        // A positive difference means the printed total is higher than the computed one, so nets
        // must move up.
        decimal difference = target - GrossTotal(lines, treatment);
        if (difference == 0)
            return lines;

        var roundedLineIndexes = new List<int>();
        for (int i = 0; i < lines.Count; i++)
        {
            if (HasRounding(lines[i], treatment))
                roundedLineIndexes.Add(i);
        }
        // The tolerance follows the eligible line count: one line allows a 0.01 gap, two or more
        // allow 0.02, and any larger gap leaves the lines untouched.
        if (roundedLineIndexes.Count == 0 || Math.Abs(difference) > MaxReconcilableDifference(roundedLineIndexes.Count))
            return lines;

        var printedGross = new decimal?[lines.Count];
        var baseDeviation = new decimal[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            // Printed line grosses are rounded to cents, and baseDeviation stays 0 for lines
            // without one.
            printedGross[i] = printedLineGross?[i] is { } lineGross ? Round2(lineGross) : null;
            if (printedGross[i] is { } printedLine)
                baseDeviation[i] = Math.Abs(LineGross(lines[i].Amount, lines[i].VatPercent, treatment) - printedLine);
        }

        var candidates = new List<Adjustment>();
        foreach (int index in roundedLineIndexes)
        {
            ReceiptLine line = lines[index];
            // Shifts start from the cent-rounded net, so a net of 5.004 moves to 5.01 or 4.99, not
            // to 5.014.
            decimal net = Round2(line.Amount);
            decimal gross = LineGross(net, line.VatPercent, treatment);
            foreach (decimal step in new[] { Cent, -Cent })
            {
                decimal newNet = net + step;
                // A shift that would reach zero or change the sign of the net is skipped, so a net
                // of 0.01 can only go up.
                if (newNet == 0 || Math.Sign(newNet) != Math.Sign(net))
                    continue;
                decimal newGross = LineGross(newNet, line.VatPercent, treatment);
                decimal grossChange = newGross - gross;
                // A shift normally moves the gross by exactly one cent. A two-cent jump, which can
                // occur once VAT is multiplied in, is allowed only if the new gross stays within a
                // cent of the printed line gross, and any other change is dropped.
                bool acceptable = Math.Abs(grossChange) == Cent
                    || (Math.Abs(grossChange) == 2 * Cent
                        && printedGross[index] is { } printedForChange
                        && Math.Abs(newGross - printedForChange) <= Cent);
                if (!acceptable)
                    continue;
                // Residual measures how far the rounded new gross sits from the exact product of
                // the new net and the rate. At 0 % it compares against the caller's unrounded
                // amount, or the rounded net when none is given.
                decimal residual = line.VatPercent != 0
                    ? Math.Abs(newNet * (1m + line.VatPercent / 100m) - newGross)
                    : Math.Abs((unroundedAmounts?[index] ?? net) - newGross);
                // A shifted line without a printed gross counts a full cent of deviation while its
                // base value is 0, so shifting such lines is penalised.
                decimal deviation = printedGross[index] is { } printedForDeviation
                    ? Math.Abs(newGross - printedForDeviation)
                    : Cent;
                candidates.Add(new Adjustment(index, step, newNet, grossChange, Math.Abs(gross), residual, deviation));
            }
        }

        // Per-rate net shortfall derived from printed grosses, which favours shifts that make each
        // rate's nets add up to its printed net.
        Dictionary<decimal, decimal> breakdownShortfall = VatBreakdownShortfall(lines, printedLineGross);
        Adjustment[]? best = null;
        PlanCost bestCost = default;
        // Consider keeps the lowest-cost plan, and because the comparison is strict, a later plan
        // with an equal cost never replaces an earlier one.
        void Consider(Adjustment[] plan)
        {
            PlanCost cost = Cost(plan, lines, baseDeviation, breakdownShortfall);
            if (best is null || cost.CompareTo(bestCost) < 0)
            {
                best = plan;
                bestCost = cost;
            }
        }

        // Two shifts on the same line are never paired, so each line moves by at most one cent.
        for (int first = 0; first < candidates.Count; first++)
        {
            if (candidates[first].GrossChange == difference)
                Consider(new[] { candidates[first] });
            for (int second = first + 1; second < candidates.Count; second++)
            {
                if (candidates[first].Index != candidates[second].Index
                    && candidates[first].GrossChange + candidates[second].GrossChange == difference)
                    Consider(new[] { candidates[first], candidates[second] });
            }
        }
        if (best is null)
            return lines;

        // Only adjusted lines are replaced by copies, and the others remain the same instances as
        // in the input.
        var newNets = best.ToDictionary(a => a.Index, a => a.NewNet);
        var result = new List<ReceiptLine>(lines.Count);
        for (int i = 0; i < lines.Count; i++)
            result.Add(newNets.TryGetValue(i, out decimal adjustedNet) ? WithAmount(lines[i], adjustedNet) : lines[i]);
        return result;
    }

    private static PlanCost Cost(
        IReadOnlyList<Adjustment> plan,
        IReadOnlyList<ReceiptLine> lines,
        IReadOnlyList<decimal> baseDeviation,
        IReadOnlyDictionary<decimal, decimal> breakdownShortfall)
    {
        decimal maxDeviation = 0;
        decimal totalDeviation = 0;
        for (int i = 0; i < baseDeviation.Count; i++)
        {
            decimal deviation = baseDeviation[i];
            foreach (Adjustment adjustment in plan)
            {
                // A planned line's deviation replaces its base value, while other lines keep
                // theirs.
                if (adjustment.Index == i)
                    deviation = adjustment.Deviation;
            }
            maxDeviation = Math.Max(maxDeviation, deviation);
            totalDeviation += deviation;
        }

        var shortfall = new Dictionary<decimal, decimal>(breakdownShortfall);
        foreach (Adjustment adjustment in plan)
        {
            decimal rate = lines[adjustment.Index].VatPercent;
            // A positive step lowers its rate's shortfall, so a 24 % shortfall of 0.01 met by a
            // +0.01 step leaves 0. Rates absent from the map add nothing.
            if (shortfall.TryGetValue(rate, out decimal remaining))
                shortfall[rate] = remaining - adjustment.Step;
        }

        int order = plan.Count == 1
            ? plan[0].Index * (lines.Count + 1)
            : Math.Min(plan[0].Index, plan[1].Index) * (lines.Count + 1) + Math.Max(plan[0].Index, plan[1].Index) + 1;
        // AbsGross is negated so that, when all earlier keys are equal, shifting lines with a
        // larger gross wins.
        return new PlanCost(
            maxDeviation,
            shortfall.Values.Sum(value => Math.Abs(value)),
            totalDeviation,
            plan.Count,
            plan.Sum(a => a.Residual),
            -plan.Sum(a => a.AbsGross),
            order);
    }

    /// <summary>
    /// Kuitin rivisummista lasketun verottoman summan ja rivien nettosummien erotus
    /// ALV-prosenteittain. Mukana vain prosentit, joiden kaikilla riveillä on kuitin rivisumma.
    /// </summary>
    private static Dictionary<decimal, decimal> VatBreakdownShortfall(
        IReadOnlyList<ReceiptLine> lines,
        IReadOnlyList<decimal?>? printedLineGross)
    {
        var shortfall = new Dictionary<decimal, decimal>();
        // Without printed line grosses the map is empty, and the breakdown error is 0 for every
        // plan.
        if (printedLineGross is null)
            return shortfall;
        foreach (var group in Enumerable.Range(0, lines.Count)
                     .Where(i => lines[i].VatPercent != 0)
                     .GroupBy(i => lines[i].VatPercent))
        {
            // Only non-zero rates in which every line has a printed gross get an entry.
            if (group.Any(i => !printedLineGross[i].HasValue))
                continue;
            // For example, printed grosses of 6.20 and 6.20 at 24 % sum to 12.40, giving a net of
            // 10.00, so line nets of 5.00 and 4.99 leave a shortfall of 0.01.
            decimal printedNet = NetFromGross(group.Sum(i => Round2(printedLineGross[i]!.Value)), group.Key);
            shortfall[group.Key] = printedNet - group.Sum(i => Round2(lines[i].Amount));
        }
        return shortfall;
    }

    /// <summary>
    /// A line may be shifted only when its net rounds to a non-zero amount and either it carries
    /// VAT or the treatment is NoVatCommunity, where the gross equals the rounded net.
    /// </summary>
    private static bool HasRounding(ReceiptLine line, ReceiptVatTreatment treatment)
        => Round2(line.Amount) != 0
           && (line.VatPercent != 0 || treatment == ReceiptVatTreatment.NoVatCommunity);

    /// <summary>
    /// Copies the five listed properties into a new line that carries the given amount.
    /// </summary>
    private static ReceiptLine WithAmount(ReceiptLine line, decimal amount) => new()
    {
        ExpenseTypeId = line.ExpenseTypeId,
        ExpenseTypeName = line.ExpenseTypeName,
        Amount = amount,
        VatPercent = line.VatPercent,
        Description = line.Description,
    };

    /// <summary>
    /// Holds one candidate shift: Step is ±0.01, GrossChange is the resulting change in line gross,
    /// and AbsGross is the line's absolute gross before the shift.
    /// </summary>
    private readonly record struct Adjustment(
        int Index,
        decimal Step,
        decimal NewNet,
        decimal GrossChange,
        decimal AbsGross,
        decimal Residual,
        decimal Deviation);

    private readonly record struct PlanCost(
        decimal MaxDeviation,
        decimal BreakdownError,
        decimal TotalDeviation,
        int Lines,
        decimal Residual,
        decimal NegAbsGross,
        int Order) : IComparable<PlanCost>
    {
        /// <summary>
        /// Fields are compared in declaration order, so MaxDeviation dominates, followed by
        /// breakdown error, total deviation, fewer lines, lower residual, larger gross and finally
        /// Order.
        /// </summary>
        public int CompareTo(PlanCost other)
            => (MaxDeviation, BreakdownError, TotalDeviation, Lines, Residual, NegAbsGross, Order)
                .CompareTo((other.MaxDeviation, other.BreakdownError, other.TotalDeviation, other.Lines,
                    other.Residual, other.NegAbsGross, other.Order));
    }
}
