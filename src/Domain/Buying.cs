/*
 * Turns the purchase editor's string grid into booked records. Check and CheckOpening run every
 * rule and return all failures at once. Build and Opening then turn accepted rows into one Change
 * that upserts items, batches and the purchase document and appends stock and account moves.
 * Quantities reach stock only through stock moves, in base units via Packing factors, while batch
 * records carry prices and keep Qty at zero. Build and Opening assume the matching check has
 * already passed and parse dates without guarding. Pay posts a standalone payment with its
 * balancing account move.
 */
using CymeNia.Books;          // Batch, Change, Item, Line, Party, Purchase, ShopBooks

namespace CymeNia.Domain;

/// <summary>
/// One batch row being entered in the purchase editor - plain strings, parsed on save.
/// </summary>
public sealed class BatchInput
{
    public string BatchNo { get; set; } = "";

    public string Expiry { get; set; } = "";

    public string Mfg { get; set; } = "";

    public string Qty { get; set; } = "";

    public string Free { get; set; } = "";

    public string Rate { get; set; } = "";             // per <pack>, per <strip> if Unit says so

    public string Disc { get; set; } = "";             // % off the bill line

    public string Gst { get; set; } = Catalog.DefaultGstText;

    public string Mrp { get; set; } = "";

    public string Sell { get; set; } = "";

    public string Rack { get; set; } = "";

    public string Unit { get; set; } = Packing.PackUnit;

    /// <summary>The bill line's gross, discount, taxable, tax and total.</summary>
    public (double Gross, double Discount, double Taxable, double Tax, double Total) Amounts()
    {
        // Every box is read through Money.Num, and nothing is rounded here because callers round.
        // Free quantity plays no part in the money, only in stock.
        double qty = Money.Num(Qty);
        double rate = Money.Num(Rate);
        double gross = qty * rate;
        double discount = gross * Money.Num(Disc) / 100;
        double taxable = gross - discount;
        // Tax is charged on the value after discount. Example: qty 10, rate 50, disc 10 and GST 12
        // give gross 500, discount 50, taxable 450, tax 54 and total 504.
        double tax = taxable * Money.Num(Gst) / 100;

        return (gross, discount, taxable, tax, taxable + tax);
    }
}

/// <summary>
/// One medicine inside a purchase bill - catalogue item built or edited on the spot
/// from the invoice, plus every batch the invoice lists for it.
/// </summary>
public sealed class PurchaseGroup
{
    /// <summary>
    /// Build clones this item before changing it, so the instance held here is not edited.
    /// </summary>
    public required Item Item { get; init; }

    public bool IsNew { get; init; }                   // true only for a catalogue entry made in this editor

    /// <summary>
    /// When this is non-blank, Build writes it upper-cased onto the item and onto every batch of
    /// the group.
    /// </summary>
    public string Rack { get; set; } = "";

    /// <summary>
    /// Build takes the last row as the source of the item's new MRP, cost and GST, so row order
    /// matters.
    /// </summary>
    public List<BatchInput> Batches { get; } = new();
}

/// <summary>One problem spotted while checking a purchase or opening-stock entry.</summary>
public sealed record Problem(string Text, BatchInput? Row = null, string Field = "");   // Field: "batch" / "expiry" / "mfg" / "qty" / "free" / "rate" / "mrp" / "sell" / "gst" / "" - which box to flag

/// <summary>The purchase editor and its opening-stock sibling: check rules, then book.</summary>
public static class Buying
{
    /// <summary>
    /// Every rule a purchase has to pass before it can be booked, with a blunt reason for
    /// each one that fails.
    /// </summary>
    public static List<Problem> Check(ShopBooks books, Party? supplier, string billNo, IReadOnlyList<PurchaseGroup> groups, DateOnly today)
    {
        // Every rule runs and every failure is collected, so the editor can flag several boxes at
        // once. An empty list means the bill may be booked.
        var problems = new List<Problem>();

        if (supplier is null)
        {
            problems.Add(new Problem("Select or create a supplier."));
        }
        else if (Dates.Parse(supplier.DlExpiry) is { } dl && dl <= today)
        {
            // The test uses <=, so a licence ending today already blocks the purchase. When
            // Dates.Parse gives null, the pattern fails and no licence problem is added.
            problems.Add(new Problem($"{supplier.Name}'s drug licence expired on {Dates.Short(supplier.DlExpiry)} - purchases from them are not allowed."));
        }

        // The invoice number is trimmed and compared case-insensitively with purchases from the
        // same supplier only. The same number from another supplier passes. With no supplier
        // selected, the duplicate test is skipped.
        if (billNo.Trim().Length == 0)
        {
            problems.Add(new Problem("Enter the supplier invoice number."));
        }
        else if (supplier is not null &&
                 books.Purchases.Values.Any(p => p.PartyId == supplier.Id && string.Equals(p.BillNo.Trim(), billNo.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            problems.Add(new Problem($"Invoice {billNo.Trim()} from {supplier.Name} is already in the Purchase Book."));
        }

        if (groups.Count == 0)
        {
            problems.Add(new Problem("Add at least one medicine."));
        }

        foreach (PurchaseGroup group in groups)
        {
            // Batch numbers must be unique only within one medicine, compared trimmed and ignoring
            // case. The same number under another medicine passes.
            var seenNos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An empty group is flagged here because Build reads each group's last row and would
            // fail on it.
            if (group.Batches.Count == 0) problems.Add(new Problem($"{group.Item.Name} - add at least one batch row."));

            for (int i = 0; i < group.Batches.Count; i++)
            {
                BatchInput row = group.Batches[i];
                string where = $"{group.Item.Name} - batch row {i + 1}: ";

                string no = row.BatchNo.Trim();

                if (no.Length == 0)
                {
                    problems.Add(new Problem(where + "batch number is required.", row, "batch"));
                }
                else if (!seenNos.Add(no))
                {
                    problems.Add(new Problem(where + $"duplicate batch number \"{no}\" for this medicine.", row, "batch"));
                }

                // Both dates are parsed once here and used by the expiry and mfg rules below.
                DateOnly? expiry = Dates.ParseExpiry(row.Expiry);
                DateOnly? mfg = Dates.ParseExpiry(row.Mfg);

                if (row.Expiry.Trim().Length == 0)
                {
                    problems.Add(new Problem(where + "expiry is required.", row, "expiry"));
                }
                else if (expiry is null)
                {
                    problems.Add(new Problem(where + "expiry format should be MM/YY (e.g. 08/27).", row, "expiry"));
                }
                else if (expiry <= today)
                {
                    problems.Add(new Problem(where + "expiry must be in the future.", row, "expiry"));
                }

                // Mfg is optional and is only checked when typed. It is compared with expiry only
                // when both parse, and an mfg equal to expiry counts as wrong.
                if (row.Mfg.Trim().Length > 0 && mfg is null)
                {
                    problems.Add(new Problem(where + "mfg format should be MM/YY.", row, "mfg"));
                }
                else if (mfg is not null && expiry is not null && mfg >= expiry)
                {
                    problems.Add(new Problem(where + "manufacturing date must be before expiry.", row, "mfg"));
                }

                double qty = Money.Num(row.Qty);
                double rate = Money.Num(row.Rate);
                double mrp = Money.Num(row.Mrp);

                // Zero quantity is rejected, while free quantity may be zero.
                if (qty <= 0)
                {
                    problems.Add(new Problem(where + "quantity must be more than 0.", row, "qty"));
                }

                if (Money.Num(row.Free) < 0)
                {
                    problems.Add(new Problem(where + "free quantity cannot be negative.", row, "free"));
                }

                if (rate <= 0)
                {
                    problems.Add(new Problem(where + "purchase rate is required.", row, "rate"));
                }

                // The row may quote its rate per another unit, so the rate is converted to a
                // per-pack figure before it is compared with MRP.
                Packing packing = Packing.Of(group.Item);

                // The rate-versus-MRP test only runs once MRP is positive.
                if (mrp <= 0)
                {
                    problems.Add(new Problem(where + "MRP is required.", row, "mrp"));
                }
                else if (PerPack(packing, rate, row.Unit) > mrp)
                {
                    problems.Add(new Problem(where + $"purchase rate per {packing.Pack} is higher than MRP per {packing.Pack}.", row, "rate"));
                }

                // Selling price is optional. When typed it may equal MRP but not exceed it, and
                // with MRP missing any positive selling price trips this rule.
                if (row.Sell.Trim().Length > 0 && Money.Num(row.Sell) > mrp)
                {
                    problems.Add(new Problem(where + "selling price cannot exceed MRP.", row, "sell"));
                }

                // The parsed value must be an exact member of Catalog.GstSlabs.
                if (!Catalog.GstSlabs.Contains(Money.Num(row.Gst)))
                {
                    problems.Add(new Problem(where + "GST must be 0, 5, 12, 18 or 28.", row, "gst"));
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// Rate per packing pack - the invoice quotes <paramref name="unit"/>, so what's
    /// compared and saved is rate/factor*perPack.
    /// </summary>
    public static double PerPack(Packing packing, double rate, string unit) => rate / packing.Factor(unit) * packing.PerPack;

    /// <summary>A batch row's totals in base units (tablets or ml) - what its stock movement adds.</summary>
    public static double BaseQty(Packing packing, BatchInput b) => (Money.Num(b.Qty) + Money.Num(b.Free)) * packing.Factor(b.Unit);

    /// <summary>
    /// Invoice totals: line money, the rounded grand total, its off-bill remainder, and the
    /// two quantities that move stock.
    /// </summary>
    public static (double Gross, double Discount, double Tax, double Total, double RoundedTotal, double RoundOff, double BaseQty, double Free)
        Totals(IEnumerable<PurchaseGroup> groups)
    {
        // The money sums use each row's unrounded Amounts. Paid and free quantities are kept
        // apart, each converted to base units with the factor of that row's own unit.
        double gross = 0, discount = 0, tax = 0, total = 0, qty = 0, free = 0;

        foreach (PurchaseGroup group in groups)
        {
            Packing packing = Packing.Of(group.Item);

            foreach (BatchInput row in group.Batches)
            {
                var (lineGross, lineDiscount, _, lineTax, lineTotal) = row.Amounts();

                gross += lineGross;
                discount += lineDiscount;
                tax += lineTax;
                total += lineTotal;
                qty += Money.Num(row.Qty) * packing.Factor(row.Unit);
                free += Money.Num(row.Free) * packing.Factor(row.Unit);
            }
        }

        // Only the grand total is rounded, to whole units with halves away from zero. Example:
        // 504.5 gives 505 with RoundOff 0.5, and 504.4 gives 504 with RoundOff -0.4.
        double rounded = Math.Round(total, MidpointRounding.AwayFromZero);

        return (gross, discount, tax, total, rounded, rounded - total, qty, free);
    }

    /// <summary>The purchase-book document for a checked (<see cref="Check"/>) set of groups.</summary>
    public static (Purchase Doc, Change Change) Build(
        ShopBooks books, Party supplier, string billNo, string date, string payMode,
        IReadOnlyList<PurchaseGroup> groups, string userName)
    {
        // Precondition: the groups have passed Check. The expiry is parsed with ! and each group's
        // last row is read, so an empty group or a bad expiry would throw.
        var change = new Change("Purchase");

        // This id is also the DocId on every stock move and on the cash move, which ties them to
        // this document.
        string purchaseId = change.NumberToken("PR-", 4);
        var lines = new List<Line>();

        foreach (PurchaseGroup group in groups)
        {
            Item item = ShopBooks.Clone(group.Item);        // never mutate the caller's or the literal catalogue's record in place
            Packing packing = Packing.Of(item);

            // Items that have no pack type get one stamped from their packing before they are
            // saved.
            if (item.PackType.Length == 0) packing.Stamp(item);

            // The item's master MRP, cost per pack and GST come from the bottom batch row, while
            // each line keeps its own rate.
            BatchInput priced = group.Batches[^1];
            item.Mrp = Money.Num(priced.Mrp);
            item.Cost = Money.Round(PerPack(packing, Money.Num(priced.Rate), priced.Unit));   // cost per pack; every line carries its rate
            item.TaxRate = Money.Num(priced.Gst);

            if (group.Rack.Trim().Length > 0) item.Rack = group.Rack.Trim().ToUpperInvariant();
            // CreatedAt is only set the first time an item is saved.
            if (item.CreatedAt.Length == 0) item.CreatedAt = Dates.Now;

            change.Upsert("items", item, item.Id);

            foreach (BatchInput row in group.Batches)
            {
                var (gross, discount, taxable, tax, total) = row.Amounts();

                double qty = Money.Num(row.Qty);
                double free = Money.Num(row.Free);
                // The ! is safe only because Check already rejected blank or unparseable expiries.
                string expiry = Dates.Iso(Dates.ParseExpiry(row.Expiry)!.Value);
                string batchNo = row.BatchNo.Trim().ToUpperInvariant();
                // Free units are included, so they enter stock and lower the unit cost.
                double baseQty = BaseQty(packing, row);
                // Example: a taxable value of 450 for 10 packs plus 2 free, with a factor of 10,
                // gives 450 / 120 = 3.75. The cost excludes tax, and Math.Max keeps the divisor at
                // least 1.
                double cost = Math.Round(taxable / Math.Max(1, baseQty), 4);   // landed base-unit cost of this batch
                // The group rack wins, otherwise the item's existing rack is used.
                string rack = group.Rack.Trim().Length > 0 ? group.Rack.Trim().ToUpperInvariant() : item.Rack;

                lines.Add(new Line
                {
                    ItemId = item.Id, Name = item.Name, Composition = item.Composition,
                    Pack = item.Pack, Schedule = item.Schedule, Hsn = item.Hsn,
                    BatchNo = batchNo, Expiry = expiry, Mfg = Dates.ParseMonth(row.Mfg) ?? "",
                    Qty = qty, Free = free, Unit = packing.Name(row.Unit), UnitBase = packing.Factor(row.Unit), Rate = Money.Num(row.Rate), DiscountPercent = Money.Num(row.Disc),
                    Discount = Money.Round(discount), TaxRate = Money.Num(row.Gst), Taxable = Money.Round(taxable), Tax = Money.Round(tax), Amount = Money.Round(total),
                    Mrp = Money.Num(row.Mrp), Sell = Money.Num(row.Sell), Cost = cost, Rack = rack,
                });

                // The key is item|store|batch, so a batch number already in this store is updated
                // in place through BatchRow. Its quantity still arrives only through the stock
                // move below.
                change.Upsert("batches",
                    BatchRow(books, item.Id, batchNo, expiry, Dates.ParseMonth(row.Mfg) ?? "", Money.Num(row.Mrp), cost, Money.Num(row.Sell), rack, "purchase", supplier.Name),
                    $"{item.Id}|{books.Store}|{batchNo}");

                // The positive delta is paid plus free quantity in base units.
                change.Append("stockMoves", new StockMove
                {
                    Date = date, ItemId = item.Id, GodownId = books.Store, BatchNo = batchNo, Expiry = expiry,
                    Delta = baseQty, Cost = cost, Mrp = Money.Num(row.Mrp), Reason = "purchase", DocId = purchaseId, UserName = userName,
                });
            }
        }

        // Bill totals come from Totals over unrounded line values, so they can differ slightly
        // from the sum of the rounded line amounts.
        var (billGross, billDiscount, taxTotal, _, rounded, roundOff, _, _) = Totals(groups);

        // Paid equals the rounded total only for the "paid" mode; any other mode leaves Paid at 0.
        var doc = new Purchase
        {
            Id = purchaseId, No = purchaseId, BillNo = billNo.Trim(), Date = date, GodownId = books.Store,
            PartyId = supplier.Id, PartyName = supplier.Name, Lines = lines,
            Gross = Money.Round(billGross), Discount = Money.Round(billDiscount), Tax = Money.Round(taxTotal),
            RoundOff = Money.Round(roundOff), Total = rounded,
            PayMode = payMode, Paid = payMode == "paid" ? rounded : 0,
            UserName = userName, CreatedAt = Dates.Now,
        };

        change.Upsert("purchases", doc, purchaseId);

        // A paid bill takes the rounded total out of the cash account. Other pay modes book no
        // money movement here.
        if (payMode == "paid")
        {
            change.Append("accountMoves", new AccountMove
            {
                Date = date, AccountId = books.AccountFor("cash"), Delta = -rounded, DocId = purchaseId,
                Note = "Purchase " + billNo.Trim(), GodownId = books.Store,
            });
        }

        // Only the group-level racks are offered to the rack list.
        RememberRacks(books, change, groups.Select(g => g.Rack));

        return (doc, change);
    }

    /// <summary>Opening stock comes in through the same grid (no supplier, no GST).</summary>
    public static List<Problem> CheckOpening(ShopBooks books, Item item, IReadOnlyList<BatchInput> rows, DateOnly today)
    {
        // Unlike Check, a batch number the item already has is rejected, so opening stock only
        // creates new batches. No GST, mfg, free-quantity or required-rate rules apply here.
        var problems = new List<Problem>();
        // Existing numbers are upper-cased to match the trimmed, upper-cased row numbers.
        var taken = books.BatchesOf(item.Id).Select(b => b.BatchNo.ToUpperInvariant()).ToHashSet();
        var entered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < rows.Count; i++)
        {
            BatchInput row = rows[i];
            string where = $"Batch row {i + 1}: ";
            string no = row.BatchNo.Trim().ToUpperInvariant();

            // This is an else-if chain, so each row gets at most one batch-number message.
            if (no.Length == 0) problems.Add(new Problem(where + "batch number is required", row, "batch"));
            else if (!entered.Add(no)) problems.Add(new Problem(where + $"batch \"{row.BatchNo}\" is entered twice", row, "batch"));
            else if (taken.Contains(no)) problems.Add(new Problem(where + $"batch \"{row.BatchNo}\" already exists in this store - use Purchase Entry to add more qty", row, "batch"));

            DateOnly? expiry = Dates.ParseExpiry(row.Expiry);

            if (row.Expiry.Trim().Length == 0) problems.Add(new Problem(where + "expiry is required (MM/YY)", row, "expiry"));
            else if (expiry is null) problems.Add(new Problem(where + "expiry format should be MM/YY", row, "expiry"));
            else if (expiry <= today) problems.Add(new Problem(where + "expired stock cannot be added", row, "expiry"));

            double mrp = Money.Num(row.Mrp);

            if (Money.Num(row.Qty) <= 0) problems.Add(new Problem(where + "quantity must be more than 0", row, "qty"));
            if (mrp <= 0) problems.Add(new Problem(where + "MRP is required", row, "mrp"));
            if (row.Sell.Trim().Length > 0 && Money.Num(row.Sell) > mrp) problems.Add(new Problem(where + "selling price cannot exceed MRP", row, "sell"));

            Packing packing = Packing.Of(item);

            // The rate is optional. Its per-pack value is compared with MRP only when a rate is
            // typed and MRP is positive.
            if (row.Rate.Trim().Length > 0 && mrp > 0 && PerPack(packing, Money.Num(row.Rate), row.Unit) > mrp)
                problems.Add(new Problem(where + $"purchase rate per {packing.Pack} is higher than MRP", row, "rate"));
        }

        return problems;
    }

    /// <summary>
    /// Books opening stock with no supplier and no GST; re-keying an existing batch
    /// overwrites its mrp/cost/sell, while the quantity goes in as a stock move.
    /// </summary>
    public static Change Opening(ShopBooks books, IEnumerable<(Item Item, bool IsNew, BatchInput Row)> rows, string userName, Change? into = null)
    {
        // Passing into lets the caller fold opening stock into a Change it is already building;
        // otherwise a new one is started.
        var change = into ?? new Change("Opening stock");
        string date = Dates.Iso(Dates.Today);
        // Every row of one save shares this id, and two saves in the same second get the same id.
        string docId = "OPEN-" + DateTime.Now.ToString("yyyyMMddHHmmss");   // ~1 second granularity
        var items = new Dictionary<string, Item>();                         // every distinct medicine touched this save, saved once at the end

        foreach (var (item, isNew, row) in rows)
        {
            // The first row for an item clones it, and later rows update that clone. MRP, cost and
            // rack therefore end up from the last row that supplied them.
            if (!items.ContainsKey(item.Id))
            {
                Item cloned = ShopBooks.Clone(item);       // never mutate the caller's (possibly literal) catalogue item in place
                if (cloned.CreatedAt.Length == 0) cloned.CreatedAt = Dates.Now;
                if (cloned.PackType.Length == 0) Packing.Of(cloned).Stamp(cloned);
                items[item.Id] = cloned;
            }
            Item target = items[item.Id];
            Packing packing = Packing.Of(target);

            string batchNo = row.BatchNo.Trim().ToUpperInvariant();
            string expiry = Dates.Iso(Dates.ParseExpiry(row.Expiry)!.Value);
            double mrp = Money.Num(row.Mrp);
            int factor = packing.Factor(row.Unit);
            double cost = Math.Round(Money.Num(row.Rate) / factor, 4);   // base-unit cost; 0 when no rate was keyed - batch keeps the old cost then

            // A zero MRP or zero cost leaves the item's existing value alone.
            if (mrp > 0) target.Mrp = mrp;
            // Example: a rate of 30 quoted per a unit with factor 10 gives a base cost of 3. With
            // PerPack 10, the item cost becomes 30.
            if (cost > 0) target.Cost = Money.Round(cost * packing.PerPack);
            string rack = row.Rack.Trim().ToUpperInvariant();
            if (rack.Length > 0) target.Rack = rack;

            // Mfg is passed empty, so an existing batch keeps its mfg month, and no party name is
            // recorded.
            change.Upsert("batches", BatchRow(books, item.Id, batchNo, expiry, "", mrp, cost, Money.Num(row.Sell), rack.Length > 0 ? rack : target.Rack, "opening", ""),
                $"{item.Id}|{books.Store}|{batchNo}");

            // Unlike a purchase, free quantity is not added to the delta here.
            change.Append("stockMoves", new StockMove
            {
                Date = date, ItemId = item.Id, GodownId = books.Store, BatchNo = batchNo, Expiry = expiry,
                Delta = Money.Num(row.Qty) * factor, Cost = cost, Mrp = mrp, Reason = "opening", DocId = docId, UserName = userName,
            });
        }

        // Items are written after the loop, once each, carrying the values left by their last row.
        foreach (var item in items.Values) change.Upsert("items", item, item.Id);

        RememberRacks(books, change, rows.Select(r => r.Row.Rack));

        return change;
    }

    /// <summary>The batch state that a purchase or an opening-stock line leaves behind.</summary>
    private static Batch BatchRow(ShopBooks books, string itemId, string no, string expiry, string mfg, double mrp, double cost, double sell, string rack, string source, string partyName)
    {
        // The key matches the one used in the Upsert calls, so the looked-up batch is the record
        // that will be replaced.
        Batch? before = books.Batches.GetValueOrDefault($"{itemId}|{books.Store}|{no}");

        var row = before is null ? new Batch() : ShopBooks.Clone(before);   // the live record (if any) may be mutated in local memory before the change commits

        row.ItemId = itemId;
        row.GodownId = books.Store;
        row.BatchNo = no;
        row.Expiry = expiry;
        // A zero or blank value leaves the batch's existing mfg, MRP, cost, rack or party
        // unchanged. Sell is always overwritten, even with 0.
        if (mfg.Length > 0) row.Mfg = mfg;
        if (mrp > 0) row.Mrp = mrp;
        if (cost > 0) row.Cost = cost;
        row.Sell = sell;
        if (rack.Length > 0) row.Rack = rack;
        // Source is fixed when the batch is first created and never changes on later saves.
        if (before is null) row.Source = source;
        if (partyName.Length > 0) row.PartyName = partyName;
        if (row.CreatedAt.Length == 0) row.CreatedAt = Dates.Now;

        row.Qty = 0;       // stock never lives on a batch - every quantity goes through a stock move
        return row;
    }

    /// <summary>Keep rack names autocomplete-able on the next bill.</summary>
    private static void RememberRacks(ShopBooks books, Change change, IEnumerable<string> racks)
    {
        // New names are trimmed, upper-cased and compared exactly with the stored list. The whole
        // list, old plus new, is written back, and only when something new appeared.
        var known = books.Lists.GetValueOrDefault("racks") ?? new List<string>();
        var fresh = racks.Select(r => r.Trim().ToUpperInvariant()).Where(r => r.Length > 0 && !known.Contains(r)).Distinct().ToList();

        if (fresh.Count > 0) change.List("racks", known.Concat(fresh));
    }

    /// <summary>One payment posting, with or without a party, plus the account movement that keeps its balance.</summary>
    public static Change Pay(ShopBooks books, Party? party, string direction, double amount, string mode, string note, string userName)
    {
        var change = new Change("Payment");
        string date = Dates.Iso(Dates.Today);

        // The id comes from Catalog.NewId("P") and is reused as the DocId of the account move.
        var payment = new Payment
        {
            Id = Catalog.NewId("P"), Date = date, GodownId = books.Store,
            PartyId = party?.Id ?? "", PartyName = party?.Name ?? "",
            Direction = direction, Amount = Money.Round(amount), Mode = mode,
            Note = note, UserName = userName, CreatedAt = Dates.Now,
        };

        change.Upsert("payments", payment, payment.Id);

        // The account is chosen by pay mode. "in" adds the rounded amount and any other direction
        // subtracts it, so the move always matches the stored payment.
        change.Append("accountMoves", new AccountMove
        {
            Date = date, AccountId = books.AccountFor(mode), Delta = direction == "in" ? payment.Amount : -payment.Amount,
            DocId = payment.Id, Note = note, GodownId = books.Store,
        });

        return change;
    }
}
