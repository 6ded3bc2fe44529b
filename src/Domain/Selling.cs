using CymeNia.Books;

namespace CymeNia.Domain;

/// <summary>
/// Selling, work out of the books: which batch a sale takes its stock from, what a line costs with its tax, and the sale as the books take it.
/// </summary>
public static class Selling
{
    /// <summary>The phantom party under which the walk-in customer's sales are booked.</summary>
    public const string WalkInId = "C00";

    /// <summary>The batch number of the phantom batch used when a medicine goes negative with no real batch to take it from.</summary>
    public const string NoBatch = "NA";

    /// <summary>One batch of a sale, and how much of it is sold.</summary>
    public sealed record Pick(Batch Batch, double Qty);

    /// <summary>
    /// The batches one line of a sale takes its stock from.
    /// </summary>
    /// <remarks>
    /// FEFO: stock that may be sold, expiring soonest first. A line takes as much from the first batch as it will give, and what is left over from the next.
    /// Only when that runs out, and when negative stock is allowed, is whatever is left over taken off one batch: the last batch that has
    /// not expired, or a phantom batch with no batch number when there is none.
    ///
    /// Returns null when what may be sold is short and negative stock is not allowed. What earlier lines of the same sale
    /// took (<paramref name="taken"/>, by batch) is not there to take again.
    /// </remarks>
    public static List<Pick> Allocate(ShopBooks books, string itemId, double qty, DateOnly today, Dictionary<Batch, double>? taken = null)
    {
        double need = qty;
        var picks = new List<Pick>();
        foreach (var batch in books.SellableBatches(itemId, today))
        {
            // FEFO order comes from SellableBatches; the loop stops once the line is covered, so
            // later batches are never touched.
            if (need <= 0) break;
            var take = Math.Min(need, batch.Qty - (taken?.GetValueOrDefault(batch) ?? 0));
            if (take <= 0) continue;
            picks.Add(new Pick(batch, take));
            need -= take;
        }
        // The small tolerance absorbs floating-point leftovers from the subtractions, so a line
        // that is exactly covered is not treated as short.
        if (need <= 1e-9) return picks;
        if (!books.Settings.Stock.AllowNegative) return null;

        // The overflow goes onto the last unexpired batch in the order BatchesOf gives, not
        // necessarily one with stock left, so its quantity can go below zero.
        var dated = books.BatchesOf(itemId).LastOrDefault(b => !Dates.HasExpired(b.Expiry, today));
        // With no unexpired batch, a phantom batch carries the overflow: MRP from the item, cost
        // from the item's pack cost spread over the pieces per pack (at least 1).
        dated ??= new Batch { ItemId = itemId, GodownId = books.Store, BatchNo = NoBatch,
            Mrp = books.Items.GetValueOrDefault(itemId)?.Mrp ?? 0,
            Cost = books.Items.GetValueOrDefault(itemId) is { } i ? i.Cost / Math.Max(1, Packing.Of(i).PerPack) : 0 };
        // When the overflow batch already has a pick, its quantity is raised instead of adding a
        // second pick, so one batch never shows up twice on a line.
        var at = picks.FindIndex(p => ReferenceEquals(p.Batch, dated));
        if (at >= 0) picks[at] = picks[at] with { Qty = picks[at].Qty + need };
        else picks.Add(new Pick(dated, need));
        return picks;
    }

    /// <summary>Whether a sale of this base quantity fits the stock that may be sold, or negative stock is allowed.</summary>
    public static bool Fits(ShopBooks books, string itemId, double baseQty, DateOnly today) =>
        books.Settings.Stock.AllowNegative || baseQty <= books.SellableStock(itemId, today) + 1e-9;

    /// <summary>The rate of one sold unit from the pack price of the batch, scaled down when it is a loose one.</summary>
    public static double RateFor(Packing packing, double packPrice, string unit) =>
        packPrice * packing.Factor(unit) / Math.Max(1, packing.PerPack);

    /// <summary>
    /// One batch's share of a line, in the base units the stock is kept in and in the unit it is shown in.
    /// </summary>
    /// <remarks>
    /// A share that is not a whole number of the sold unit shows in pcs.
    /// </remarks>
    public sealed record Slice(Batch Batch, double BaseQty, double Qty, string Unit, double Rate);

    /// <summary>One line of a sale, split by the batches <see cref="Allocate"/> takes it from; null when the stock is short.</summary>
    public static List<Slice> Slices(ShopBooks books, CartLine line, DateOnly today, Dictionary<Batch, double>? taken = null)
    {
        var packing = line.Packing;
        var unit = line.SoldUnit;
        var factor = packing.Factor(unit);
        var picks = Allocate(books, line.Item.Id, line.Qty * factor, today, taken);
        if (picks is null) return null;

        return picks.Select(p =>
        {
            // A share whose base quantity is not a whole number of the sold unit falls back to pcs
            // at the loose rate; e.g. factor 10, 25 taken from one batch shows as 25 pcs, not 2.5
            // strips.
            var whole = Math.Abs(p.Qty / factor - Math.Round(p.Qty / factor)) < 1e-9;
            var sold = whole ? unit : Packing.Pcs;
            return new Slice(p.Batch, p.Qty, whole ? Math.Round(p.Qty / factor) : p.Qty,
                sold, RateFor(packing, p.Batch.Price, sold));
        }).ToList();
    }

    /// <summary>The rate an ordinary sale of an item goes out at: the first sellable batch's price, the item's MRP when there is none.</summary>
    public static double PriceOf(ShopBooks books, Item item, DateOnly today) =>
        books.SellableBatches(item.Id, today).FirstOrDefault()?.Price ?? item.Mrp;

    /// <summary>
    /// The money of a basket of lines: taxable, tax, discount, and what the customer pays.
    /// </summary>
    public static (double Taxable, double Tax, double Discount, double Total) Totals(
        ShopBooks books, IEnumerable<CartLine> cart, double discountPercent, DateOnly today)
    {
        double taxable = 0, tax = 0, discount = 0, total = 0;
        foreach (var line in cart)
        {
            var slices = Slices(books, line, today);
            // When the stock is short, the total still shows one slice at the ordinary price, so
            // the basket can be priced before the sale is refused in Build.
            slices ??= [new Slice(new Batch(), 0, line.Qty, line.SoldUnit,
                RateFor(line.Packing, PriceOf(books, line.Item, today), line.SoldUnit))];
            foreach (var s in slices)
            {
                var (lineTaxable, lineTax, lineDiscount, lineTotal) = LineMoney(s.Qty, s.Rate, discountPercent, line.Item.TaxRate, books.Settings.Tax);
                taxable += lineTaxable;
                tax += lineTax;
                discount += lineDiscount;
                total += lineTotal;
            }
        }
        // Each line is already rounded in LineMoney; the sums are rounded once more so the float
        // additions do not leave stray fractions.
        return (Money.Round(taxable), Money.Round(tax), Money.Round(discount), Money.Round(total));
    }

    /// <summary>
    /// What one line of a sale comes to: its discount off, the tax out of what is left (or on top of it), and what the customer pays.
    /// </summary>
    public static (double Taxable, double Tax, double Discount, double Total) LineMoney(
        double qty, double rate, double discountPercent, double taxRate, TaxSettings settings = null)
    {
        double gross = qty * rate;
        var discount = gross * discountPercent / 100;
        var afterDiscount = gross - discount;
        // A shop that charges no GST books the whole amount after discount as taxable, with zero
        // tax.
        if (settings is { ChargesGst: false })
            return (Money.Round(afterDiscount), 0, Money.Round(discount), Money.Round(afterDiscount));
        // Only an explicit setting that prices exclude GST adds tax on top; with no settings at
        // all the price is taken to include it.
        if (settings is { PriceIncludesGst: false })
        {
            var tax = afterDiscount * taxRate / 100;
            return (Money.Round(afterDiscount), Money.Round(tax), Money.Round(discount), Money.Round(afterDiscount + tax));
        }
        // With the price counted as including GST, the tax is taken out of what the customer pays;
        // e.g. 112 at 12% gives taxable 100 and tax 12, total still 112.
        var taxable = afterDiscount / (1 + taxRate / 100);
        return (Money.Round(taxable), Money.Round(afterDiscount - taxable), Money.Round(discount), Money.Round(afterDiscount));
    }

    /// <summary>
    /// A sale: the invoice, the H1 register rows, stock taken and payment, and who bought it.
    /// </summary>
    /// <remarks>
    /// A buyer given by name or mobile is matched to a known customer, by mobile first and by name after, or booked as a new one.
    /// A credit bill with no customer to go against is refused.
    /// </remarks>
    public static SaleResult Build(
        ShopBooks books, IReadOnlyList<CartLine> cart, Buyer buyer, double discountPercent, string payMode,
        Prescription rx, string userName, DateTime now)
    {
        if (cart.Count == 0) throw new InvalidOperationException("Add a medicine to the bill first.");
        var today = DateOnly.FromDateTime(now);
        var iso = Dates.Iso(today);
        var change = new Change("Bill");
        var invPrefix = books.Settings.Invoice.Prefix is { Length: > 0 } p ? p : "INV-";
        var no = change.NumberToken(invPrefix, 4);

        var partyId = buyer.PartyId;
        var name = buyer.Name.Trim();
        var mobile = buyer.Mobile.Trim();
        if (partyId is null && (name.Length > 0 || mobile.Length > 0))
        {
            // When a mobile is given, only the mobile is matched and the name is ignored; the name
            // is used only when there is no mobile.
            var known = books.Customers.FirstOrDefault(c =>
                mobile.Length > 0 ? c.Mobile == mobile : string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (known is not null) partyId = known.Id;
            else
            {
                // A new customer gets the mobile as a name when only the mobile was typed, so the
                // party is never left without a name.
                var person = new Party { Id = Catalog.NewId("C"), Type = "customer",
                    Name = name.Length > 0 ? name : mobile, Mobile = mobile, CreatedAt = Dates.Now };
                change.Upsert("parties", person, person.Id);
                partyId = person.Id;
            }
        }
        // This check comes after matching or creating the customer, so a credit bill is refused
        // only when neither a name nor a mobile was given.
        if (payMode == "credit" && partyId is null)
            throw new InvalidOperationException("A credit bill needs the customer's name or mobile, so the due has somebody to belong to.");

        var needsRx = cart.Where(l => Catalog.NeedsPrescription(l.Item.Schedule)).ToList();
        // H1 items need a complete prescription before anything is booked; the message names the
        // first such item in the cart.
        if (cart.Any(l => Catalog.PrescriptionRequired(l.Item.Schedule))
            && (rx is null || !rx.Complete))
            throw new InvalidOperationException(cart.First(l => Catalog.PrescriptionRequired(l.Item.Schedule)).Item.Name
                                                + " is a Schedule H1 medicine - the doctor's name and the patient's name must go on the bill.");

        var lines = new List<Line>();
        // What each batch has given to the lines before, so two lines of one medicine never sell the same stock twice.
        var taken = new Dictionary<Batch, double>();
        foreach (var item in cart)
        {
            // Lines with zero or negative quantity are skipped; if every line is skipped, the
            // check after the loop refuses the bill.
            if (item.Qty <= 0) continue;
            var packing = item.Packing;
            var slices = Slices(books, item, today, taken);
            if (slices is null)
            {
                var left = books.SellableStock(item.Item.Id, today) - taken.Where(t => t.Key.ItemId == item.Item.Id).Sum(t => t.Value);
                throw new InvalidOperationException(left <= 0
                    ? item.Item.Name + " has no stock that may be sold (none left, or only expired batches)."
                    : $"Only {packing.Format(left)} of {item.Item.Name} may be sold, and the bill has {item.Qty:0.##} {packing.Name(item.SoldUnit)}.");
            }
            // A rate of zero means the batch or phantom batch has no MRP, and such a line is
            // refused instead of going out free.
            if (slices.Any(s => s.Rate <= 0))
                throw new InvalidOperationException(item.Item.Name + " has no batch with an MRP yet. Put its MRP in Edit Item, or enter its purchase first.");
            foreach (var s in slices) taken[s.Batch] = taken.GetValueOrDefault(s.Batch) + s.BaseQty;

            for (var i = 0; i < slices.Count; i++)
            {
                var s = slices[i];
                var b = s.Batch;
                var (taxable, tax, discount, amount) = LineMoney(s.Qty, s.Rate, discountPercent, item.Item.TaxRate, books.Settings.Tax);
                lines.Add(new Line
                {
                    ItemId = item.Item.Id, Name = item.Item.Name, Composition = item.Item.Composition,
                    Pack = item.Item.Pack, Schedule = item.Item.Schedule, Hsn = item.Item.Hsn,
                    BatchNo = b.BatchNo, Expiry = b.Expiry,
                    Qty = s.Qty, Unit = packing.Name(s.Unit), UnitBase = packing.Factor(s.Unit),
                    Rate = Math.Round(s.Rate, 4), Mrp = b.Mrp, DiscountPercent = discountPercent,
                    Discount = discount, TaxRate = books.Settings.Tax.ChargesGst ? item.Item.TaxRate : 0,
                    Taxable = taxable, Tax = tax, Amount = amount, Cost = Money.Round(b.Cost * s.BaseQty),
                });
                // Each slice takes its own base quantity off its own batch, so the stock moves
                // match the invoice lines one to one.
                change.Append("stockMoves", new StockMove
                {
                    Date = iso, ItemId = item.Item.Id, GodownId = books.Store, BatchNo = b.BatchNo, Expiry = b.Expiry,
                    Delta = -s.BaseQty, Cost = b.Cost, Mrp = b.Mrp, Reason = "sale", DocId = no, UserName = userName,
                });
            }
        }
        if (lines.Count == 0) throw new InvalidOperationException("Add a medicine to the bill first.");

        var total = Money.Round(lines.Sum(l => l.Amount));
        var party = partyId is null ? null : books.Parties.GetValueOrDefault(partyId);
        var invoice = new Invoice
        {
            Id = no, No = no, Date = iso, Time = now.ToUniversalTime().ToString("o"), GodownId = books.Store,
            PartyId = partyId ?? WalkInId, PartyName = name.Length > 0 ? name : party?.Name ?? (mobile.Length > 0 ? mobile : "Walk-in Customer"),
            PartyMobile = mobile.Length > 0 ? mobile : party?.Mobile ?? "",
            Lines = lines, Subtotal = Money.Round(lines.Sum(l => l.Taxable)), Tax = Money.Round(lines.Sum(l => l.Tax)),
            Discount = Money.Round(lines.Sum(l => l.Discount)), DiscountPercent = discountPercent,
            Total = total, PayMode = payMode, Paid = payMode == "credit" ? 0 : total,
            GstCharged = books.Settings.Tax.ChargesGst,
            DoctorName = rx?.DoctorName.Trim() ?? "", DoctorRegNo = rx?.DoctorRegNo.Trim() ?? "",
            PatientName = rx?.PatientName.Trim() ?? "", PatientAge = rx?.PatientAge.Trim() ?? "", RxNo = rx?.RxNo.Trim() ?? "",
            UserName = userName, CreatedAt = Dates.Now,
        };
        change.Upsert("invoices", invoice, no);

        // Credit bills book no money to an account; that happens later through Receive.
        if (payMode != "credit")
            change.Append("accountMoves", new AccountMove { Date = iso, AccountId = books.AccountFor(payMode), Delta = total, DocId = no, Note = "Sale", GodownId = books.Store });

        // Register rows are written only for lines whose schedule needs a prescription, and only
        // when a complete prescription was given.
        if (rx is { Complete: true } && needsRx.Count > 0)
        {
            foreach (var line in lines.Where(l => Catalog.NeedsPrescription(l.Schedule)))
                change.Append("rxEntries", new RxEntry
                {
                    Date = iso, InvoiceNo = no, ItemId = line.ItemId, ItemName = line.Name, BatchNo = line.BatchNo,
                    Schedule = Catalog.ScheduleCode(line.Schedule), Qty = line.Qty, Unit = line.Unit,
                    DoctorName = rx.DoctorName.Trim(), DoctorRegNo = rx.DoctorRegNo.Trim(),
                    PatientName = rx.PatientName.Trim(), PatientAge = rx.PatientAge.Trim(), RxNo = rx.RxNo.Trim(),
                    GodownId = books.Store,
                });
            var doctor = rx.DoctorName.Trim();
            // A doctor not yet known by name, ignoring case, is added so the name can be picked
            // later.
            if (!books.Doctors.Values.Any(d => string.Equals(d.Name, doctor, StringComparison.OrdinalIgnoreCase)))
            {
                var d = new Doctor { Id = Catalog.NewId("D"), Name = doctor, RegNo = rx.DoctorRegNo.Trim() };
                change.Upsert("doctors", d, d.Id);
            }
        }

        return new SaleResult(invoice, change, no);
    }

    /// <summary>How much of one line of an invoice has come back, across its returns so far.</summary>
    public static double ReturnedOf(ShopBooks books, Invoice invoice, Line line) =>
        books.SaleReturns.Values.Where(r => r.InvoiceId == invoice.Id).SelectMany(r => r.Lines)
            .Where(l => l.ItemId == line.ItemId && l.BatchNo == line.BatchNo).Sum(l => l.Qty);

    /// <summary>
    /// A sale coming back: the batch is where the bill took it from, the rate and tax what it went out at - and the money is
    /// the refund, taken off the due the customer still owed first and handed back only past that.
    /// </summary>
    public static (SaleReturn Note, Change Change) Return(
        ShopBooks books, Invoice invoice, IReadOnlyList<(Line line, double back)> back, string refundMode, string reason, string userName)
    {
        var lines = new List<Line>();
        foreach (var (line, qty) in back.Where(b => b.back > 0))
        {
            // What may still come back is the line's quantity less all earlier returns of the same
            // item and batch on this invoice.
            var left = line.Qty - ReturnedOf(books, invoice, line);
            if (qty > left + 1e-9)
                throw new InvalidOperationException(left <= 0
                    ? $"All of {line.Name} ({line.BatchNo}) on this bill has already come back."
                    : $"Only {$"{left:0.##} {line.Unit}".Trim()} of {line.Name} ({line.BatchNo}) on this bill can still come back.");
            // Money and cost come back in proportion to the quantity; e.g. 3 of 10 returns 30% of
            // the line's taxable, tax, amount and cost.
            var ratio = qty / line.Qty;
            lines.Add(new Line
            {
                ItemId = line.ItemId, Name = line.Name, Composition = line.Composition, Pack = line.Pack, Schedule = line.Schedule,
                Hsn = line.Hsn, BatchNo = line.BatchNo, Expiry = line.Expiry,
                Qty = qty, Unit = line.Unit, UnitBase = line.UnitBase, Rate = line.Rate, Mrp = line.Mrp, TaxRate = line.TaxRate,
                Taxable = Money.Round(line.Taxable * ratio), Tax = Money.Round(line.Tax * ratio),
                Amount = Money.Round(line.Amount * ratio),
                Cost = Money.Round(line.Cost * ratio),
            });
        }
        if (lines.Count == 0) throw new InvalidOperationException("Type how many of each medicine came back.");

        var change = new Change("Sale return");
        var no = change.NumberToken("SR-", 4);
        var iso = Dates.Iso(Dates.Today);
        var total = Money.Round(lines.Sum(l => l.Amount));
        // The return first wipes out what the customer still owes; only the part beyond the due is
        // refunded. E.g. total 300 on a due of 200 refunds 100.
        var refunded = Money.Round(Math.Max(0, total - invoice.Due));

        var stored = ShopBooks.Clone(invoice);
        stored.Returned = Money.Round(stored.Returned + total);
        change.Upsert("invoices", stored, stored.Id);

        var note = new SaleReturn
        {
            No = no, Date = iso, InvoiceId = invoice.Id, InvoiceNo = invoice.No, GodownId = invoice.GodownId,
            PartyId = invoice.PartyId, PartyName = invoice.PartyName, Lines = lines,
            Taxable = Money.Round(lines.Sum(l => l.Taxable)), Tax = Money.Round(lines.Sum(l => l.Tax)),
            Total = total, Refunded = refunded, RefundMode = refunded > 0 ? refundMode : "adjust",
            Reason = reason.Trim(), UserName = userName, CreatedAt = Dates.Now,
        };
        change.Upsert("saleReturns", note, no);

        foreach (var line in lines)
        {
            // The batch key is item, godown and batch number; a batch no longer on file gives the
            // returned stock a cost of zero.
            var batch = books.Batches.GetValueOrDefault($"{line.ItemId}|{invoice.GodownId}|{line.BatchNo}");
            change.Append("stockMoves", new StockMove
            {
                Date = iso, ItemId = line.ItemId, GodownId = invoice.GodownId, BatchNo = line.BatchNo, Expiry = line.Expiry,
                Delta = line.Qty * line.UnitBase, Cost = batch?.Cost ?? 0, Mrp = line.Mrp, Reason = "sale-return", DocId = no, UserName = userName,
            });
        }
        if (refunded > 0)
            change.Append("accountMoves", new AccountMove { Date = iso, AccountId = books.AccountFor(refundMode), Delta = -refunded,
                DocId = no, Note = "Refund on " + invoice.No, GodownId = invoice.GodownId });

        return (note, change);
    }

    /// <summary>
    /// Money from a credit bill coming in against its due - one account entry, and the invoice's paid amount raised,
    /// at most up to what the bill still comes to after its returns.
    /// </summary>
    public static Change Receive(ShopBooks books, Invoice invoice, double amount, string mode, string userName)
    {
        var change = new Change("Payment received");
        var iso = Dates.Iso(Dates.Today);

        var stored = ShopBooks.Clone(invoice);
        // Paid is capped at the total less returns, so a bill is never marked as paid for more
        // than it still comes to.
        stored.Paid = Money.Round(Math.Min(invoice.Paid + amount, invoice.Total - invoice.Returned));
        change.Upsert("invoices", stored, stored.Id);
        // The account entry carries the full amount received even when the invoice's paid amount
        // was capped.
        change.Append("accountMoves", new AccountMove { Date = iso, AccountId = books.AccountFor(mode), Delta = amount, DocId = invoice.Id, Note = "Received against " + invoice.No, GodownId = books.Store });
        return change;
    }
}
