namespace CymeNia.Books;

using System.Globalization;

/// <summary>
/// Dates as the books store them: ISO dates in text, so they sort and compare as text.
///
/// Input — `ParseExpiry` — accepts a full date, or a month and year the way a pack prints
/// it: `12/2027`, `3-28`, `2027-03`; a month and year means the last day of that month.
/// Display uses `Month` (MM/yyyy) and `Short` (11 Jun 2027).
/// </summary>
public static class Dates
{
    /// <summary>
    /// Uses the machine's local date, not UTC, for expiry checks.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static DateOnly? Parse(string? iso) =>
        DateOnly.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>
    /// A typed expiry, or null if it isn't a date. Accepted: a full date (yyyy-MM-dd, dd/MM/yyyy,
    /// dd-MM-yyyy, d/M/yyyy), or a month and year ("3-28", "12/2027", "2027-03"), which means the
    /// end of that month. A month outside 1–12 reads as null.
    /// </summary>
    public static DateOnly? ParseExpiry(string? typed)
    {
        var text = (typed ?? "").Trim();
        if (text.Length == 0) return null;
        // Full dates are tried first: "03-2028" fails them all and then reads as month and year.
        if (DateOnly.TryParseExact(text, ["yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "d/M/yyyy"],
                               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;

        // Month first, then a two- or four-digit year, with '/', '-' or '.' between them; a
        // three-digit year is rejected.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"^(\d{1,2})\s*[/\-.]\s*(\d{2}|\d{4})$");
        if (m.Success) // "mm/yy", "mm/yyyy", "mm-yy": the printed form ("12/27" is December 2027)
        {
            var month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var year = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // Two-digit years are always taken as 20xx: "12/99" is December 2099.
            if (year < 100) year += 2000;
            if (month is < 1 or > 12) return null;
            return EndOfMonth(year, month); // month first: "6-28" is June 2028 on a pack
        }
        // Year first, as in "2027-03"; "2027-3" is accepted too.
        m = System.Text.RegularExpressions.Regex.Match(text, @"^(\d{4})-(\d{1,2})$");
        if (m.Success) // yyyy-MM, a pack label: the last day the month has
        {
            var year = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (month is < 1 or > 12) return null;
            return EndOfMonth(year, month);
        }
        return null;
    }

    /// <summary>The expiry's month, as "yyyy-MM", or null when the text is no expiry.</summary>
    public static string? ParseMonth(string? typed)
        => ParseExpiry(typed) is { } d ? d.ToString("yyyy-MM", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// "2/2028" gives 29 February 2028, since the day count comes from the calendar.
    /// </summary>
    private static DateOnly EndOfMonth(int year, int month) => new(year, month, DateTime.DaysInMonth(year, month));

    /// <summary>An expiry as the dealer wrote it: MM/yyyy.</summary>
    public static string Month(string? iso) => Parse(iso) is { } d ? d.ToString("MM/yyyy", CultureInfo.InvariantCulture) : iso ?? "";

    /// <summary>A date as the till prints it: 10 Jun 2027.</summary>
    public static string Short(string? iso) => Parse(iso) is { } d ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : iso ?? "";

    /// <summary>
    /// An expiry date itself is not yet expired; text that is no date never counts as expired.
    /// </summary>
    public static bool HasExpired(string? expiry, DateOnly today) => Parse(expiry) is { } d && d < today;

    /// <summary>
    /// Text that is no date gives int.MaxValue, so it sorts as furthest from expiry.
    /// </summary>
    public static int DaysLeft(string? expiry, DateOnly today) => Parse(expiry) is { } d ? d.DayNumber - today.DayNumber : int.MaxValue;

    /// <summary>The current time as ISO UTC (round-trip format).</summary>
    public static string Now => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    public static string Ago(DateTime at)
    {
        // Expects a local time, as LastHeard and Instant give; a future time reads as "Just now".
        var span = DateTime.Now - at;
        if (span.TotalMinutes < 1) return "Just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} hr ago";
        return at.ToString("d MMM, h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A time stored as ISO UTC, in local time for display. Invalid text returns null.
    /// </summary>
    public static DateTime? Instant(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime() : null;
}
