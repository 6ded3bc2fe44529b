namespace CymeNia.Books;

using System.Globalization;

/// <summary>Money, quantities and figure-to-words the way an Indian bill wants them.</summary>
public static class Money
{
    /// <summary>
    /// en-IN groups digits as lakhs and crores: 1234567.5 prints as "12,34,567.50".
    /// </summary>
    private static readonly CultureInfo India = new("en-IN");

    public static string Fmt(double v) => v.ToString("#,##0.00", India);
    public static string Whole(double v) => Math.Round(v).ToString("#,##0", India);
    public static string Rs(double v) => "₹" + Fmt(v);
    /// <summary>
    /// Away from zero, so 2.675 is meant to round to 2.68, though a double may hold it a little
    /// below.
    /// </summary>
    public static double Round(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A number out of a text box, read with the invariant culture; commas are ignored and
    /// text that is no number reads as 0.
    /// </summary>
    public static double Num(string? s) => (double.TryParse((s ?? "").Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0);

    /// <summary>"Rupees Four Hundred Twenty Three Only"</summary>
    public static string Words(double amount)
    {
        // Paise are rounded away, not spelt out: 423.50 reads as Four Hundred Twenty Four.
        var rupees = (long)Math.Round(amount);
        if (rupees == 0) return "Rupees Zero Only";
        string[] ones = ["", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"];
        string[] tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

        string Two(long n) => n < 20 ? ones[n] : tens[n / 10] + (n % 10 > 0 ? " " + ones[n % 10] : "");
        string Three(long n) => n < 100 ? Two(n) : ones[n / 100] + " Hundred" + (n % 100 > 0 ? " " + Two(n % 100) : "");

        var parts = new List<string>();
        // A crore count over 99 makes Two index past its tables and throw.
        if (rupees >= 10000000) { parts.Add(Two(rupees / 10000000) + " Crore"); rupees %= 10000000; }
        if (rupees >= 100000) { parts.Add(Two(rupees / 100000) + " Lakh"); rupees %= 100000; }
        // 1234567 becomes "Twelve Lakh Thirty Four Thousand Five Hundred Sixty Seven".
        if (rupees >= 1000) { parts.Add(Two(rupees / 1000) + " Thousand"); rupees %= 1000; }
        if (rupees > 0) parts.Add(Three(rupees));
        return "Rupees " + string.Join(" ", parts) + " Only";
    }
}
