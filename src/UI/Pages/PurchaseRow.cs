using CymeNia.Books;

namespace CymeNia.UI.Pages;

// One buying row, exactly as the page lists it: the bill, the supplier,
// the dates, the line count and what was paid. `Purchase` is carried along,
// `Fresh` marks a new row, and `StatusBg` / `StatusColor` colour the status chip.
public sealed record PurchaseRow(
    Purchase Purchase, string Supplier, string No, string BillNo, string Date,
    string Items, string Amount, string Status, string StatusColor, string StatusBg,
    bool Fresh);
