/*
 * Builds a dashboard table row from an invoice as ready-to-show strings: customer, relative time,
 * payment label, total, and a due-or-paid status with colours.
 */
using CymeNia.Books;

namespace CymeNia.UI.Pages;

/// <summary>One row of a dashboard table.</summary>
public sealed record BillRow(Invoice Invoice, string No, string Customer, string Time,
    string Method, string Amount, string Status, string StatusColor, string StatusBg)
{
    /// <summary>Bill number and customer, e.g. "#12 · Walk-in".</summary>
    public string Label => $"#{No} · {Customer}";

    public static BillRow Of(Invoice i)
    {
        // Falls back from bill time to creation time, then to now.
        var when = Dates.Instant(i.Time) ?? Dates.Instant(i.CreatedAt) ?? DateTime.Now;
        // Any positive outstanding amount marks the row due; zero or less shows Paid.
        var due = i.Due > 0;
        return new(i, i.No, i.PartyName.Length > 0 ? i.PartyName : "Walk-in",
            Dates.Ago(when),
            i.PayMode switch { "upi" => "UPI", "card" => "Card", "credit" => "Credit", _ => "Cash" },
            Money.Fmt(i.Total),
            due ? "Due ₹" + Money.Fmt(i.Due) : "Paid",
            due ? "#B4551F" : "#1F7A4D",
            due ? "#FBF0E4" : "#E8F3EC");
    }
}
