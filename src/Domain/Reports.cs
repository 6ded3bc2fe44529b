using System.Globalization;
using CymeNia.Books;

namespace CymeNia.Domain;

/// <summary>
/// The owner's reports. Every one of them a pure function of recorded
/// history: the books hold what did happen, and what happened never changes.
/// </summary>
public static class Reports
{
    // ---------------- ranges ----------------
    public enum Period { Today, Week, Month }

    /// <summary>From and to for "today", this week, or this month.</summary>
    public static (DateOnly From, DateOnly To) Range(Period period, DateOnly today)
    {
        // The week starts on Monday. For a Wednesday, (3 + 6) % 7 = 2, so it goes back two days. A
        // Sunday goes back six days. Every range ends on today, never on a future date.
        return period switch
        {
            Period.Today => (today, today),
            // Monday to Sunday: the week an Indian accountant means.
            Period.Week => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            _ => (new DateOnly(today.Year, today.Month, 1), today),
        };
    }

    public static string Label(Period period, DateOnly today)
    {
        var (from, to) = Range(period, today);
        return period switch
        {
            Period.Today => "Today · " + to.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
            Period.Week => $"This Week · {from:d MMM} – {to:d MMM yyyy}",
            _ => $"This Month · {from:%d} – {to:d MMM yyyy}",
        };
    }

    public static bool In(string? iso, DateOnly from, DateOnly to)
    {
        var d = Dates.Parse(iso);
        // A missing or unparsable date never falls in any range. Both ends are inclusive, so a
        // one-day range covers exactly that day.
        return d.HasValue && d.Value >= from && d.Value <= to;
    }

    // ---------------- GST ----------------
    /// <summary>What is owed to the government, and on which rate, such as for GSTR-1.</summary>
    public sealed record Slab(double Rate, double Taxable, double Tax);
    public sealed record Gst(double Total, double Cgst, double Sgst, double Igst, IReadOnlyList<Slab> Slabs, int Bills);

    public static Gst GstOn(ShopBooks books, DateOnly from, DateOnly to)
    {
        var bills = books.Invoices.Values.Where(i => In(i.Date, from, to)).ToList();

        // Returns reverse the tax they took.
        var returns = books.SaleReturns.Values.Where(r => In(r.Date, from, to))
            .SelectMany(r => r.Lines).Select(l => (l.TaxRate, Taxable: -l.Taxable, Tax: -l.Tax));

        // Return lines carry negated amounts, so grouping by rate nets them against that slab's
        // sales. A slab can come out negative when returns outweigh sales.
        var lines = bills.SelectMany(b => b.Lines).Select(l => (l.TaxRate, l.Taxable, l.Tax))
            .Concat(returns);

        // One row per slab, low to high, the way the return lists them.
        var slabs = lines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key)
            .Select(g => new Slab(g.Key, Money.Round(g.Sum(l => l.Taxable)), Money.Round(g.Sum(l => l.Tax))))
            .ToList();

        var tax = Money.Round(slabs.Sum(s => s.Tax));
        // The tax is split evenly into CGST and SGST, with IGST always zero. Each half is rounded
        // on its own, so the two halves may not add back to Total exactly. Bills counts invoices
        // only, not returns.
        return new Gst(tax, Money.Round(tax / 2), Money.Round(tax / 2), 0, slabs, bills.Count);
    }

    // ---------------- stock ----------------
    // Value is what the stock cost, because that is what it is worth in the till.
    public sealed record StockLine(Item Item, double Qty, double Value);

    public static (double Value, int Lines, IReadOnlyList<StockLine> Top, double Bought)
        Stock(ShopBooks books, DateOnly from, DateOnly to)
    {
        var held = books.StockedItems.Select(i =>
        {
            // Only batches with stock left count.
            var live = books.BatchesOf(i.Id).Where(b => b.Qty > 0).ToList();
            // Max(1, …) keeps the MRP fallback from dividing by zero when PerPack is zero. A batch
            // with no cost is valued at MRP per unit, so an MRP of 100 on a pack of 10 counts as
            // 10 per unit.
            var perPack = Math.Max(1, Packing.Of(i).PerPack);
            var qty = live.Sum(b => b.Qty);
            var value = live.Sum(b => b.Qty * (b.Cost > 0 ? b.Cost : b.Mrp / perPack));
            return new StockLine(i, qty, Money.Round(value));
        }).Where(l => l.Qty > 0).ToList();

        // Value of stock added inside the period by a purchase or an opening balance.
        var bought = books.Moves.Values
            .Where(m => m.Delta > 0 && m.Reason is "purchase" or "opening" && In(m.Date, from, to))
            .Sum(m => m.Delta * m.Cost);

        // Top is the ten costliest lines by held value. Lines is every item that still has stock.
        return (Money.Round(held.Sum(l => l.Value)), held.Count,
            held.OrderByDescending(l => l.Value).Take(10).ToList(), Money.Round(bought));
    }

    // ---------------- purchases ----------------
    public sealed record SupplierSpend(Party? Party, string Name, int Items, double Spend, double Due);

    public static (double Spend, int Bills, double Due, IReadOnlyList<SupplierSpend> Suppliers)
        Purchases(ShopBooks books, DateOnly from, DateOnly to)
    {
        var bills = books.Purchases.Values.Where(p => In(p.Date, from, to)).ToList();

        // Due is what the shop owes now, not as of the end of the period: that is what the
        // owner needs to see, and it is the supplier's running balance.
        var suppliers = bills.GroupBy(p => p.PartyId).Select(g =>
        {
            // A supplier that is no longer in the books keeps the name written on its bills.
            books.Parties.TryGetValue(g.Key, out var party);
            return new SupplierSpend(party, party?.Name ?? g.First().PartyName,
                g.SelectMany(p => p.Lines).Select(l => l.ItemId).Distinct().Count(),
                Money.Round(g.Sum(p => p.Total)), books.SupplierDue(g.Key));
        }).OrderByDescending(s => s.Spend).ToList();

        // Suppliers the shop is in credit with count as zero, so their credit does not lower the
        // total due. This total covers all suppliers, not only those billed in the period.
        var due = books.Suppliers.Sum(s => Math.Max(0, books.SupplierDue(s.Id)));
        return (Money.Round(bills.Sum(p => p.Total)), bills.Count, Money.Round(due), suppliers);
    }

    // ---------------- expiry and reorder ----------------
    public sealed record Expiring(Item Item, Batch Batch, int Days);

    public static IReadOnlyList<Expiring> ExpiringWithin(ShopBooks books, int days, DateOnly today)
    {
        return books.Batches.Values
            .Where(b => b.Qty > 0)
            .Select(b =>
            {
                // A batch whose item is gone still shows, named by its item id. Expired batches
                // have negative days, so they sort first.
                var item = books.Items.GetValueOrDefault(b.ItemId) ?? new Item { Name = b.ItemId };
                return new Expiring(item, b, Dates.DaysLeft(b.Expiry, today));
            })
            .Where(e => e.Days <= days)
            .OrderBy(e => e.Days).ToList();
    }

    public static IReadOnlyList<Item> LowStock(ShopBooks books) =>
        books.StockedItems.Where(books.IsLow).OrderBy(i => i.Name).ToList();

    // ---------------- profit and loss ----------------
    /// <summary>
    /// Trading profit: what the goods sold for, less what those same goods cost, less what
    /// the shop spent running. A return of goods reverses both sides of the ledger.
    /// </summary>
    public sealed record ProfitLoss(double Revenue, double Cost, double Gross, double Expenses, double Net, double Margin);

    public static ProfitLoss Profit(ShopBooks books, DateOnly from, DateOnly to)
    {
        var bills = books.Invoices.Values.Where(i => In(i.Date, from, to)).ToList();
        var returns = books.SaleReturns.Values.Where(r => In(r.Date, from, to)).ToList();

        // Revenue is taken before tax on both sides, subtracting the taxable value of returns from
        // bill subtotals.
        var revenue = bills.Sum(b => b.Subtotal) - returns.Sum(r => r.Taxable);

        // What went out, at what it cost then.
        var cost = bills.SelectMany(b => b.Lines).Sum(l => l.Cost)
                 - returns.SelectMany(r => r.Lines).Sum(l => l.Cost);

        var expenses = books.Payments.Values
            .Where(p => p.Direction == "expense" && In(p.Date, from, to)).Sum(p => p.Amount);

        var gross = revenue - cost;
        var net = gross - expenses;
        // Margin is net over revenue as a percentage to one decimal: net 50 on revenue 400 gives
        // 12.5. It is 0 when revenue is zero or negative.
        return new ProfitLoss(Money.Round(revenue), Money.Round(cost), Money.Round(gross),
            Money.Round(expenses), Money.Round(net),
            revenue > 0 ? Math.Round(net / revenue * 100, 1) : 0);
    }

    // ---------------- CSV ----------------
    public static string Csv(IEnumerable<IEnumerable<object?>> rows)
    {
        var lines = new System.Text.StringBuilder("\uFEFF"); // BOM, so Excel reads it as UTF-8.
        foreach (var row in rows)
        {
            // Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b". A null
            // cell becomes "". Numbers and dates use the invariant culture, so a decimal comma
            // never splits a cell.
            lines.Append(string.Join(",", row.Select(c =>
                "\"" + Convert.ToString(c, CultureInfo.InvariantCulture)?.Replace("\"", "\"\"") + "\"")));
            // CRLF ends each row, as CSV readers expect.
            lines.Append("\r\n");
        }
        return lines.ToString();
    }
}
