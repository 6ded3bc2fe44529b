/*
 * Runs the billing page: typing or scanning finds medicines, picked items become cart rows, and
 * every change to the cart, units or discount is re-priced from the books' current batches. A 280
 * ms timer delays the search until typing pauses, and the tiles and usual-buys list feed the same
 * Add path as search picks. Add, Inc and SetUnit check stock with Selling.Fits before changing
 * quantities. The customer fields match known parties as the user types. Saving waits for the
 * server to answer before the cart is cleared and the receipt opens.
 */
namespace CymeNia.UI.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

/// <summary>The Billing screen: search and scanner, the bill, customer and payment.</summary>
public sealed partial class BillingVm : PageVm, IShortcuts
{
    /// <summary>
    /// One-shot delay timer for the search: each change to the query restarts it, and its tick
    /// stops it before searching, so a pause of 280 ms runs exactly one search.
    /// </summary>
    readonly DispatcherTimer _search = new() { Interval = TimeSpan.FromMilliseconds(280) };
    /// <summary>
    /// Any add, remove or clear on this collection triggers Recalc through the CollectionChanged
    /// handler set in the constructor.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CartRow> Cart { get; } = new();

    [ObservableProperty] string query = "";
    [ObservableProperty] bool searchOpen;
    [ObservableProperty] bool searchEmpty;
    [ObservableProperty] bool canCreate;
    [ObservableProperty] List<SearchHit> hits = new();
    [ObservableProperty] string searchHeader = "";
    [ObservableProperty] bool focusSearch = true;

    [ObservableProperty] List<QuickTile> quick = new();

    /// <summary>
    /// Totals are kept as formatted text for display; Recalc is the only place that writes them.
    /// </summary>
    [ObservableProperty] string subtotal = "0.00";
    [ObservableProperty] string tax = "0.00";
    [ObservableProperty] string discountShown = "0.00";
    [ObservableProperty] string total = "0.00";
    [ObservableProperty] string words = "";

    /// <summary>
    /// Kept as the raw typed text; Discount parses and clamps it.
    /// </summary>
    [ObservableProperty] string discountPercent = "";
    [ObservableProperty] string payMode = "cash";

    // ---- the customer ----
    [ObservableProperty] string custName = "";
    [ObservableProperty] string custPhone = "";
    [ObservableProperty] List<CustomerHit> nameMatches = new();
    [ObservableProperty] CustomerHit? phoneMatch;
    [ObservableProperty] Party? selected;
    [ObservableProperty] List<Item> usual = new();
    /// <summary>
    /// Set while ChooseCustomer writes the name and phone, so the change handlers do not clear the
    /// chosen party or reopen the match lists.
    /// </summary>
    bool _filling;

    /// <summary>
    /// The tick handler and the cart hook are wired before the first Recalc, so even the empty bill
    /// shows zero totals and the next invoice number.
    /// </summary>
    public BillingVm(Shell shell) : base(shell)
    {
        _search.Tick += async (_, _) => { _search.Stop(); await RunSearch(); };
        Cart.CollectionChanged += (_, _) => Recalc();
        BuildQuick();
        Recalc();
    }

    /// <summary>
    /// Completes synchronously, so SearchEnter can call it and then read Hits straight away.
    /// </summary>
    Task RunSearch()
    {
        var q = Query.Trim();
        // Queries under two characters are ignored here as well as in OnQueryChanged.
        if (q.Length < 2) return Task.CompletedTask;
        var today = Dates.Today;
        // Matches with sellable stock come first
        var mine = Books.Items.Values.Where(i => Catalog.Matches(i, q))
            .OrderByDescending(i => Books.SellableStock(i.Id, today) > 0).ThenBy(i => i.Name).Take(12).ToList();
        // In stock, same composition, different brand
        var keys = mine.Select(i => Catalog.CompositionKey(i.Composition)).Where(k => k.Length > 0).ToHashSet();
        // Substitutes share a non-empty composition key with one of the direct matches, must have
        // sellable stock, are not already listed, and are capped at 8, after at most 12 direct
        // matches.
        var alt = Books.Items.Values.Where(i => !mine.Contains(i) && keys.Contains(Catalog.CompositionKey(i.Composition)) && Books.SellableStock(i.Id, today) > 0).Take(8).ToList();
        var list = mine.Select(i => Hit(i, false)).Concat(alt.Select(i => Hit(i, true))).ToList();
        // The header names substitutes only when at least one was found.
        SearchHeader = alt.Count > 0 ? "Matches and same composition medicines in stock" : "Medicines in this store";
        Hits = list;
        SearchEmpty = list.Count == 0;
        // Creating a new medicine is offered only when no item already has exactly the typed name.
        CanCreate = Books.ItemByName(q) == null;
        SearchOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one search row with the price and stock as of today; the stock text and colour depend
    /// on the count and on whether the settings allow selling below zero.
    /// </summary>
    SearchHit Hit(Item i, bool substitute)
    {
        double stock = Books.SellableStock(i.Id, Dates.Today);
        return new SearchHit(i, null, i.Name, i.Composition, Money.Fmt(Selling.PriceOf(Books, i, Dates.Today)),
            stock > 0 ? Packing.Of(i).Format(stock) + " in stock"
                : Books.Settings.Stock.AllowNegative ? "No stock on the books — bills below zero" : "No stock here — click to add stock",
            stock > 0 ? "#1F7A4D" : "#B3261E", substitute);
    }

    /// <summary>
    /// Whichever branch runs, the search closes and the query is cleared, which also stops the
    /// search timer through OnQueryChanged.
    /// </summary>
    [RelayCommand] void Pick(SearchHit? hit)
    {
        SearchOpen = false;
        // A known item is added; a master from the API opens as a fresh stock batch
        if (hit!.Item is { } known) { Add(known); }
        else if (hit.Master is { } master) Shell.ShowModal(MedicineStockVm.ForMaster(Shell, master, true, Add));
        Query = "";
    }

    /// <summary>
    /// Enter with an exact barcode adds that item at once; otherwise it picks the first hit, if
    /// there is one.
    /// </summary>
    [RelayCommand] void SearchEnter()
    {
        var q = Query.Trim();
        // A barcode match adds directly, no pick step
        var byCode = Books.Items.Values.FirstOrDefault(i => i.Barcode.Length > 0 && i.Barcode == q);
        if (byCode != null) { Add(byCode); Query = ""; return; }
        // A search still waiting on its pause runs now, so Enter picks from what was typed, not from an earlier query
        if (_search.IsEnabled) { _search.Stop(); RunSearch(); }
        if (Hits.FirstOrDefault() is { } first) Pick(first);
    }
    [RelayCommand] void CloseSearch() => SearchOpen = false;
    [RelayCommand]
    void CreateFromSearch()
    {
        SearchOpen = false;
        // The typed text becomes the name of the new medicine, and Add is the callback that puts
        // it on the bill once its stock is entered.
        Shell.ShowModal(MedicineStockVm.ForNew(Shell, Query.Trim(), true, Add));
    }
    [RelayCommand]
    void Scan()
    {
        // Toggling the search box's focus is what makes it take keyboard focus again
        FocusSearch = false;
        FocusSearch = true;
        // The scanner acts as a keyboard, so the barcode lands in Query and the scanner's Enter
        // goes through SearchEnter.
        Shell.Notify("Scan the strip's barcode now - it types into the search box.");
    }

    /// <summary>
    /// Fills up to 9 tiles: first the items sold in the last 60 days, ranked by base quantity sold,
    /// then the other stocked items by stock on hand and name.
    /// </summary>
    void BuildQuick()
    {
        var since = Dates.Iso(Dates.Today.AddDays(-60));
        // Dates are compared as text, so this relies on Dates.Iso strings sorting in date order;
        // Qty times UnitBase sums the sales in base units across different sold units.
        var often = Books.Invoices.Values.Where(i => string.CompareOrdinal(i.Date, since) >= 0).SelectMany(i => i.Lines)
            .GroupBy(l => l.ItemId).OrderByDescending(g => g.Sum(l => l.Qty * l.UnitBase)).Select(g => Books.Items.GetValueOrDefault(g.Key)).OfType<Item>().ToList();
        var rest = Books.StockedItems.Where(i => !often.Contains(i)).OrderByDescending(i => Books.StockOf(i.Id)).ThenBy(i => i.Name);
        Quick = often.Concat(rest).Take(9).Select(i =>
        {
            double stock = Books.SellableStock(i.Id, Dates.Today);
            return new QuickTile(i, i.Name, i.Composition, Packing.Of(i).Text, Money.Fmt(Selling.PriceOf(Books, i, Dates.Today)),
                stock > 0 ? Packing.Of(i).Format(stock) + " in stock" : "Out of stock",
                stock > 0 ? "#1F7A4D" : "#B3261E");
        }).ToList();
    }

    [RelayCommand] void QuickAdd(QuickTile? tile) => Add(tile!.Item);

    /// <summary>
    /// Adds one unit of the item, or one more to its existing row; every tile, search pick, barcode
    /// and stock modal reaches the cart through here.
    /// </summary>
    public void Add(Item item)
    {
        var today = Dates.Today;
        // Stock and rate are the books as of now, not as of the tile that noticed them first
        var fresh = Books.Items.GetValueOrDefault(item.Id) ?? item;
        double stock = Books.SellableStock(fresh.Id, today);
        var row = Cart.FirstOrDefault(r => r.Line.Item.Id == fresh.Id);
        // The quantity to check is the row's quantity plus one, counted in the row's own unit.
        double wantPacks = (row?.Qty ?? 0) + 1;
        var packing = Packing.Of(fresh);
        // With no sellable stock and negative stock not allowed, the item is not billed: the user
        // is told about expired stock or asked to enter stock.
        if (stock <= 0 && !Books.Settings.Stock.AllowNegative)
        {
            // Everything on the shelf is expired: selling now means clearing it, not billing it
            var lots = Books.BatchesOf(fresh.Id);
            // Applies only when at least one batch has expired quantity and every batch with
            // quantity is expired; a shelf with no quantity at all goes to the stock modal
            // instead.
            if (lots.Any(b => b.Qty > 0 && Dates.HasExpired(b.Expiry, today)) && lots.All(b => b.Qty <= 0 || Dates.HasExpired(b.Expiry, today)))
            {
                Shell.ShowMessage("Only expired stock", $"Every batch of {fresh.Name} on the shelf is past its expiry and cannot be sold. Move it to expiry return from the Expiry Report.");
                return;
            }
            // Add is passed as the callback, so after stock is entered this method runs again with
            // the updated books.
            Shell.ShowModal(MedicineStockVm.ForItem(Shell, fresh, true, Add)); return;
        }
        // A fresh line opens in the packet when that is what is on the shelf, loose only
        // when a few loose ones are all there is; a line already on the bill stays put
        var unit = row?.Line.SoldUnit
            ?? (stock > 0 && stock < packing.PerPack && packing.SellsLoose ? Packing.Pcs : Packing.PackUnit);
        // Example: 10 per pack and a row of 2 packs means checking 3 times 10, that is 30 base
        // units, against the batches.
        if (!Selling.Fits(Books, fresh.Id, wantPacks * packing.Factor(unit), today)) { Shell.Notify($"Only {packing.Format(stock)} of {fresh.Name} in stock."); return; }
        // A new row starts at 1; an existing row only has its quantity raised, and Recalc below
        // refreshes its text because changing Qty does not fire CollectionChanged.
        if (row == null) Cart.Add(new CartRow { Line = new CartLine { Item = fresh, Qty = 1, Unit = unit } });
        else row.Qty = wantPacks;
        Recalc();
    }

    [RelayCommand] void Inc(CartRow? row)
    {
        double stock = Books.SellableStock(row!.Line.Item.Id, Dates.Today);
        // The check counts in base units for the row's current unit, so one more pack needs a full
        // pack factor of stock.
        if (!Selling.Fits(Books, row.Line.Item.Id, (row.Qty + 1) * row.Packing.Factor(row.Line.SoldUnit), Dates.Today)) { Shell.Notify($"Only {row.Packing.Format(stock)} of {row.Name} in stock."); return; }
        row.Qty += 1;
        Recalc();
    }
    [RelayCommand] void SetPack(CartRow? row) => SetUnit(row!, Packing.PackUnit);
    [RelayCommand] void SetPcs(CartRow? row) => SetUnit(row!, Packing.Pcs);

    /// <summary>
    /// Switching is skipped when the unit is already set or the item is not sold loose.
    /// </summary>
    void SetUnit(CartRow row, string unit)
    {
        if (row.Line.SoldUnit == unit || !row.Packing.SellsLoose) return;
        double stock = Books.SellableStock(row.Line.Item.Id, Dates.Today);
        // The unit changes before the stock check, so the factor and the check use the new unit.
        row.Line.Unit = unit;
        int factor = row.Packing.Factor(unit);
        // If the same count no longer fits, the quantity is cut to what the stock covers in the
        // new unit, but never below 1. Example: 15 pieces switched to packs of 10 with 12 in stock
        // becomes floor(12/10) = 1 pack.
        if (!Selling.Fits(Books, row.Line.Item.Id, row.Qty * factor, Dates.Today))
            row.Qty = Math.Max(1, Math.Floor(stock / factor));
        row.UnitChanged();
        Recalc();
    }

    /// <summary>
    /// At a quantity of 1 the row is removed instead of going to zero.
    /// </summary>
    [RelayCommand] void Dec(CartRow? row)
    {
        if (row!.Qty <= 1) Cart.Remove(row); else row.Qty -= 1;
        Recalc();
    }
    /// <summary>
    /// Totals update through the CollectionChanged hook, not through a direct Recalc call.
    /// </summary>
    [RelayCommand] void Remove(CartRow? row) => Cart.Remove(row!);

    /// <summary>Throws the bill away: medicines and customer.
    /// The undo strip restores the medicines and the customer's name and phone if it was a mistake.</summary>
    [RelayCommand]
    void ClearBill()
    {
        // Nothing to clear means no undo notice either.
        if (Cart.Count == 0 && CustName.Length == 0 && CustPhone.Length == 0) return;
        var before = Cart.ToList();
        var name = CustName; var phone = CustPhone;
        Cart.Clear();
        CustName = CustPhone = ""; Selected = null;
        // The undo puts back the same row objects, name and phone; setting the name again runs
        // OnCustNameChanged, so the party link stays cleared and the name matches reappear.
        Shell.Notify("Bill cleared", () =>
        {
            foreach (var row in before) Cart.Add(row);
            CustName = name; CustPhone = phone;
        });
    }

    public void QtyTyped(CartRow row, string text)
    {
        // Quantities are whole numbers: 2.7 becomes 2, and anything that comes out below 1 removes
        // the row.
        double q = Math.Floor(Money.Num(text));
        if (q <= 0) { Cart.Remove(row); return; }
        row.Qty = q;
        Recalc();
    }

    /// <summary>
    /// These four flags act as one radio group over PayMode; setting one to false does nothing, and
    /// setting one to true selects it.
    /// </summary>
    public bool Cash { get => PayMode == "cash"; set { if (value) SetPay("cash"); } }
    public bool Upi { get => PayMode == "upi"; set { if (value) SetPay("upi"); } }
    public bool Card { get => PayMode == "card"; set { if (value) SetPay("card"); } }
    public bool Credit { get => PayMode == "credit"; set { if (value) SetPay("credit"); } }
    void SetPay(string mode)
    {
        PayMode = mode;
        // All four notify so that the previously selected option turns off in the view.
        foreach (var n in new[] { nameof(Cash), nameof(Upi), nameof(Card), nameof(Credit) }) OnPropertyChanged(n);
    }

    public bool IsEmpty => Cart.Count == 0;
    public string GstLabel => Books.Settings.Tax.ChargesGst ? (Books.Settings.Tax.PriceIncludesGst ? "GST (in MRP)" : "GST (added)") : "No GST (bill of supply)";
    /// <summary>
    /// Out-of-range input is clamped: 150 becomes 100 and -5 becomes 0.
    /// </summary>
    double Discount => Math.Clamp(Money.Num(DiscountPercent), 0, 100);

    /// <summary>
    /// Re-prices every row and the bill from the books as of today: batch, rate, line total,
    /// conversion text and stock warnings, then the bill totals and words.
    /// </summary>
    void Recalc()
    {
        var today = Dates.Today;
        foreach (var row in Cart)
        {
            var packing = row.Packing;
            var unit = row.Line.SoldUnit;
            // You are selling what is on the shelf: the rate and number of the batch
            // each item comes from, re-read on every recalc
            var pieces = Selling.Slices(Books, row.Line, today);
            // Batch info comes from the first slice the line is filled from; with no slices it
            // falls back to the first sellable batch.
            var lot = pieces?.FirstOrDefault()?.Batch ?? Books.SellableBatches(row.Line.Item.Id, today).FirstOrDefault();
            row.BatchInfo = lot == null ? "No stock that may be sold" :
                "Batch " + lot.BatchNo + " · Exp " + Dates.Month(lot.Expiry) + (pieces is { Count: > 1 } ? $" + {pieces.Count - 1} more batch" : "") +
                (row.ScheduleTag.Length > 0 ? " · Sch " + row.ScheduleTag : "");
            // The shown rate uses that batch's price, or the item's MRP when there is no batch,
            // converted to the sold unit.
            double unitRate = Selling.RateFor(packing, lot?.Price ?? row.Line.Item.Mrp, unit);
            // When the line spreads over several batches, each slice is priced at its own rate and
            // the results are added; otherwise one rate covers the whole quantity.
            double lineTotal = pieces != null
                ? pieces.Sum(p => Selling.LineMoney(p.Qty, p.Rate, Discount, row.Line.Item.TaxRate, Books.Settings.Tax).Total)
                : Selling.LineMoney(row.Qty, unitRate, Discount, row.Line.Item.TaxRate, Books.Settings.Tax).Total;
            row.Total = Money.Fmt(lineTotal);
            row.Rate = Money.Fmt(unitRate);
            row.RateLabel = "₹" + Money.Fmt(unitRate) + "/" + packing.Name(unit);
            // Example: 10 per pack with 3 packs shows "= 30" base units; loose lines show the pack
            // conversion instead, and single-unit items show nothing.
            row.ConvText = packing.PerPack <= 1 ? "" : unit == Packing.PackUnit ? $"= {row.Qty * packing.PerPack:0.##} {packing.Base}" : $"1 {packing.Pack} = {packing.PerPack} {packing.Base}";
            double stock = Books.SellableStock(row.Line.Item.Id, today);
            // base through the line: the test flag must stay exactly what is committed to the
            // books at save, so a zero-qty draft line never counts as billing below zero
            bool below = row.Line.BaseQty > stock + 1e-9;
            row.StockLeft = "Stock " + packing.Format(stock) + (below && Books.Settings.Stock.AllowNegative ? " · billing below zero" : "");
            // The blocking text appears only when negative stock is not allowed; when it is
            // allowed, StockLeft carries a milder note instead.
            row.OverText = below && !Books.Settings.Stock.AllowNegative ? "Only " + packing.Format(stock) + (packing.PerPack > 1 ? $" (= {Math.Round(stock)} {packing.Base})" : "") + " in stock" : "";
        }
        // Bill totals come from Selling.Totals over all lines, not from adding up the row texts
        // above.
        var t = Selling.Totals(Books, Cart.Select(r => r.Line), Discount, today);
        Subtotal = Money.Fmt(t.Taxable); Tax = Money.Fmt(t.Tax); DiscountShown = Money.Fmt(t.Discount); Total = Money.Fmt(t.Total);
        Words = t.Total > 0 ? Money.Words(t.Total) : "";
        // IsEmpty and NextNo are computed properties, so they are announced here by hand.
        OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(NextNo));
    }

    /// <summary>
    /// The next number is one past the highest numeric suffix among invoices with this prefix, or
    /// the configured start if that is higher. Example: INV-0041 and INV-0007 with no start set
    /// give #INV-0042; suffixes that are not numbers count as 0.
    /// </summary>
    public string NextNo
    {
        get
        {
            var prefix = Books.Settings.Invoice.Prefix is { Length: > 0 } p ? p : "INV-";
            int last = Books.Invoices.Values.Select(i => i.No).Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
                .Select(n => int.TryParse(n.Substring(prefix.Length), out var k) ? k : 0).DefaultIfEmpty(0).Max();
            int start = Books.Settings.Invoice.StartAt.GetValueOrDefault(prefix);
            return "#" + prefix + Math.Max(last + 1, start).ToString("0000");
        }
    }

    public string CustomerDisplay => CustName.Trim().Length > 0 ? CustName.Trim() : "Walk-in Customer";
    public string UsualLine => Selected == null ? "" : Selected.Name + " usually buys — click to add (other items via search)";

    [RelayCommand]
    void ChooseCustomer(CustomerHit? hit)
    {
        // The guard must be set around both writes, or the name and phone handlers would clear
        // Selected and reopen the matches.
        _filling = true; CustName = hit!.Name; CustPhone = hit.Mobile; _filling = false;
        Selected = hit.Party; NameMatches = new(); PhoneMatch = null;
    }

    partial void OnQueryChanged(string value)
    {
        _search.Stop();
        // A short query also hides and empties the results, so no old hits remain.
        if (value.Trim().Length < 2) { SearchOpen = false; Hits = new(); return; }
        _search.Start();                     // refreshed, not stacked
    }

    partial void OnDiscountPercentChanged(string value) => Recalc();

    /// <summary>
    /// The display name always updates, even while filling; only the matching is skipped.
    /// </summary>
    partial void OnCustNameChanged(string value)
    {
        OnPropertyChanged(nameof(CustomerDisplay));
        if (_filling) return;
        Selected = null;
        // Up to 5 customers whose name contains the trimmed text, ignoring case, once two
        // characters are typed.
        NameMatches = value.Trim().Length >= 2
            ? Books.Customers.Where(c => c.Name.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)).Take(5).Select(c => new CustomerHit(c, c.Name, c.Mobile)).ToList()
            : new();
    }

    partial void OnCustPhoneChanged(string value)
    {
        if (_filling) return;
        Selected = null;
        // Only the digits count, so spaces or dashes in the typed phone do not block a match.
        string digits = new(value.Where(char.IsAsciiDigit).ToArray());
        // Needs at least 3 digits; the first customer whose mobile starts with them is offered.
        var m = digits.Length >= 3 ? Books.Customers.FirstOrDefault(c => c.Mobile.StartsWith(digits, StringComparison.Ordinal)) : null;
        PhoneMatch = m == null || (m.Mobile == digits && Selected != null) ? null : new CustomerHit(m, m.Name, m.Mobile);
    }

    /// <summary>
    /// The usual buys are the 4 items that appear on the most lines of this party's invoices;
    /// clearing the party empties them.
    /// </summary>
    partial void OnSelectedChanged(Party? value)
    {
        Usual = value == null ? new List<Item>()
            : Books.Invoices.Values.Where(i => i.PartyId == value.Id).SelectMany(i => i.Lines)
                .GroupBy(l => l.ItemId).OrderByDescending(g => g.Count()).Select(g => Books.Items.GetValueOrDefault(g.Key)).OfType<Item>().Take(4).ToList();
        OnPropertyChanged(nameof(UsualLine));
    }

    /// <summary>The usual-buys tiles add one item directly into the cart, like a quick-add tile.</summary>
    [RelayCommand]
    void AddUsual(Item? item) => Add(item!);

    [RelayCommand]
    void SaveBill()
    {
        // Saving is refused for an empty cart, for any line over stock, and when offline, in that
        // order.
        if (Cart.Count == 0) { Shell.Notify("Add a medicine to the bill first."); return; }
        if (Cart.Any(r => r.Over)) { Shell.Notify("Some lines are more than the stock available — please reduce qty."); return; }
        if (!Shell.Online)
        {
            Shell.ShowMessage("No internet", ApiException.NoInternet);
            return;
        }
        // Lines for scheduled medicines need a prescription first; the modal's callback starts the
        // save.
        var scheduled = Cart.Where(r => r.Scheduled).Select(r => r.Line.Item).ToList();
        if (scheduled.Count > 0)
            Shell.ShowModal(new PrescriptionVm(Shell, scheduled, CustName, rx => _ = Save(rx)));
        else _ = Save(null);
    }

    /// <summary>
    /// Runs without being awaited, so a failure stays on the screen and the cart is kept so the
    /// bill can be fixed.
    /// </summary>
    async Task Save(Prescription? rx)
    {
        SaleResult sale;
        try
        {
            // The phone is stored as digits only; the party id is sent only when a known customer
            // was chosen.
            var buyer = new Buyer(CustName, new string(CustPhone.Where(char.IsAsciiDigit).ToArray()), Selected?.Id);
            sale = Selling.Build(Books, Cart.Select(r => r.Line).ToList(), buyer, Discount, PayMode, rx, Shell.UserName, DateTime.Now);
        }
        catch (InvalidOperationException ex) { Shell.ShowMessage("Check the bill", ex.Message); return; }
        // The server mints the number; the books are updated only after it answers
        var numbers = await Shell.SaveAsync(sale.Change);
        if (numbers == null) return;                   // nothing was saved: fix the bill and try again
        // The server's answer maps the sale's token to the minted number; without a mapping the
        // token itself is used.
        string no = numbers.GetValueOrDefault(sale.Token) ?? sale.Token;
        // The invoice is looked up by key first, then by its number.
        var invoice = Books.Invoices.GetValueOrDefault(no) ?? Books.Invoices.Values.FirstOrDefault(i => i.No == no);
        // Carried alone when the book was somehow not updated, rather than refusing to show anything
        if (invoice == null) { invoice = sale.Invoice; invoice.Id = invoice.No = no; }
        // Printing happens before the cart is cleared, with the invoice the books now hold.
        if (Books.Settings.Print.AutoPrint) Print.Receipt(Books, invoice, Shell);
        Cart.Clear();
        Shell.Open("receipt", invoice);
    }

    /// <summary>
    /// Rebuilds the tiles and re-prices the open bill, since stock or rates may have changed
    /// elsewhere.
    /// </summary>
    public override void Refresh() { BuildQuick(); Recalc(); }
    /// <summary>
    /// Stops a pending search so it does not fire after the page is left.
    /// </summary>
    public override void Leave() { _search.Stop(); }
    /// <summary>
    /// Example: one row gives "a bill with 1 medicine on it", three give "medicines"; an empty cart
    /// reports nothing unsaved.
    /// </summary>
    public override string? Unsaved => Cart.Count > 0 ? $"a bill with {Cart.Count} medicine{(Cart.Count == 1 ? "" : "s")} on it" : null;

    /// <summary>
    /// Returns true only for keys handled here, so other keys pass on to the shell.
    /// </summary>
    public bool Handle(Key key, bool ctrl, bool alt)
    {
        if (alt && key == Key.M) { CreateFromSearch(); return true; }
        if (ctrl && key == Key.Enter) { SaveBill(); return true; }
        // Escape is claimed only while the results are open.
        if (key == Key.Escape && SearchOpen) { SearchOpen = false; return true; }
        return false;
    }
}
