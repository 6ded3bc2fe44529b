using System.Text.RegularExpressions;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.Domain;

/// <summary>
/// The shared rules for medicine names, schedules, forms and HSN, so that a
/// medicine bought through stock, the bill, an import or a barcode is always
/// the same medicine.
/// </summary>
public static partial class Catalog
{
    /// <summary>The GST slabs an item may be filed under.</summary>
    public static readonly double[] GstSlabs = [0, 5, 12, 18, 28];

    public static string DefaultGstText => DefaultGst.ToString("0.##");

    /// <summary>The GST rate an item gets when none is given.</summary>
    public static double DefaultGst { get; set; } = 5;

    public static readonly string[] Forms =
        ["Tablet", "Capsule", "Syrup", "Injection",
         "Ointment/Cream", "Drops", "Equipment", "Other"];

    /// <summary>The schedule labels offered for choosing.</summary>
    public static readonly string[] ScheduleLabels =
    [
        "OTC", "Schedule H", "Schedule H1", "Schedule X", "Rx (Prescription Required)",
    ];

    /// <summary>A fresh id of the kind the ledgers use: a prefix, then twelve hex digits.</summary>
    public static string NewId(string lead) =>
        lead + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    /// <summary>
    /// Whatever was written on the box, as the code the ledgers keep: OTC,
    /// H, H1, X, G or Rx. Only letters and digits are read, so "Schedule H1",
    /// "schedule-h1" and "H1" agree; anything starting "Rx" or "prescription"
    /// is a prescription.
    /// </summary>
    public static string ScheduleCode(string? written)
    {
        // Only letters and digits survive, upper-cased, so "schedule-h1" becomes "SCHEDULEH1".
        // Null or empty input falls through to OTC.
        var s = new string([.. (written ?? "").Where(char.IsLetterOrDigit)]).ToUpperInvariant();
        // The prescription check runs before the "SCHEDULE" prefix is stripped, so "Rx only" and
        // "Prescription" both give Rx.
        if (s.StartsWith("RX", StringComparison.Ordinal)
            || s.StartsWith("PRESCRIPTION", StringComparison.Ordinal))
            return "Rx";
        if (s.StartsWith("SCHEDULE", StringComparison.Ordinal))
            s = s["SCHEDULE".Length..];
        // Any code not listed here, including empty, is filed as OTC.
        return s switch
        {
            "H1" => "H1",
            "H" => "H",
            "X" => "X",
            "G" => "G",
            _ => "OTC",
        };
    }

    /// <summary>The words shown for a code.</summary>
    public static string ScheduleLabel(string? code) => ScheduleCode(code) switch
    {
        "H" => "Schedule H",
        "H1" => "Schedule H1",
        "X" => "Schedule X",
        "G" => "Schedule G",
        "Rx" => "Rx (Prescription Required)",
        _ => "OTC",
    };

    /// <summary>Schedule H, H1, X and Rx cannot be sold without a prescription.</summary>
    public static bool NeedsPrescription(string? code) =>
        ScheduleCode(code) is "H" or "H1" or "X" or "Rx";

    /// <summary>
    /// True only for H1, unlike NeedsPrescription, which also covers H, X and Rx.
    /// </summary>
    public static bool PrescriptionRequired(string? code) =>
        ScheduleCode(code) == "H1";

    /// <summary>
    /// Medicine names are matched on letters and digits only, everything else
    /// falling away, so "Paracetamol 500 mg" finds "PARACETAMOL(500MG)".
    /// </summary>
    public static string Key(string? text) =>
        new([.. (text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>
    /// Collapses every run of whitespace to one space, trims and upper-cases, so "  para  cetamol "
    /// becomes "PARA CETAMOL". Null gives "".
    /// </summary>
    public static string Tidy(string? text) =>
        string.Join(' ', (text ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>A new item made from a Medicine Master entry, noting the master's id.</summary>
    public static Item FromMaster(Medicine m) => new()
    {
        Id = NewId("M"),
        MasterId = $"{m.Id}",
        Name = Tidy(m.Name),
        Composition = Tidy(m.Composition),
        Manufacturer = Tidy(m.Manufacturer),
        Form = FormOf(m.Form, m.Name, m.Pack),
        Schedule = ScheduleCode(m.Schedule),
        Pack = Tidy(m.Pack),
        Hsn = m.Hsn is { Length: > 0 } h ? h : "3004",
        TaxRate = m.GstRate ?? DefaultGst,
        Mrp = m.Mrp ?? 0,
        CreatedAt = Dates.Now,
    };

    /// <summary>What kind of thing a pack is, in the words the pharmacist files it under.</summary>
    public static string FormOf(string? written, string? name = null, string? pack = null)
    {
        // The first of written form, name and pack that names a form wins, so an explicit form
        // outranks one guessed from the name.
        foreach (var s in new[] { written, name, pack })
            if (Form(s) is { } f)
                return f;
        // Tablet is assumed only when nothing was written and no name was passed. Otherwise an
        // unrecognised form is filed as Other.
        return (written ?? "").Trim().Length == 0 && name is null ? "Tablet" : "Other";
    }

    /// <summary>
    /// A key for a composition that ignores the order of its parts, brackets
    /// and the space between a strength and its unit, so that one salt written
    /// two ways matches; empty when no composition is on file.
    /// </summary>
    public static string CompositionKey(string? composition)
    {
        // Lower-cased first, so the unit patterns and the "and" separator match regardless of
        // case.
        var s = (composition ?? "").ToLowerInvariant();
        if (s.Trim().Length == 0 || s.Contains("no composition"))
            return "";
        // For example, "Paracetamol 500 mg + Caffeine (30 mg)" and "caffeine 30mg, paracetamol
        // 500mg" both give "caffeine 30mg+paracetamol 500mg". Ordinal sorting keeps the key
        // independent of culture.
        return string.Join("+", Splitter().Split(s)
            .Select(p => UnitGap().Replace(Punct().Replace(p, " "), "$1$2"))
            .Select(p => Spaces().Replace(p, " ").Trim()).Where(p => p.Length > 0)
            .OrderBy(p => p, StringComparer.Ordinal));
    }

    /// <summary>
    /// The word boundaries keep "and" inside a word such as "sandoz" from splitting a part.
    /// </summary>
    [GeneratedRegex(@"\+|,|\band\b")]
    private static partial Regex Splitter();

    /// <summary>
    /// These are replaced with spaces rather than removed, so "(500mg)" cannot fuse with the word
    /// before it.
    /// </summary>
    [GeneratedRegex(@"[()\[\]{}:;/]")]
    private static partial Regex Punct();

    /// <summary>
    /// Joins a digit to the unit after it, so "500 mg" and "500mg" give the same key.
    /// </summary>
    [GeneratedRegex(@"(\d)\s*(mg|mcg|g|ml|iu|%)")]
    private static partial Regex UnitGap();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>The form a piece of text names, or null when it names none.</summary>
    internal static string? Form(string? text)
    {
        // The checks run in order and the first hit wins, so text naming two forms takes the
        // earlier one.
        var s = (text ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return null;
        if (s.Contains("tablet") || s.Contains(" tab")) return "Tablet";
        if (s.Contains("capsule") || s.Contains(" cap")) return "Capsule";
        if (s.Contains("syrup") || s.Contains("suspension") || s.Contains("liquid")
            || s.Contains("expectorant") || s.Contains("solution")) return "Syrup";
        if (s.Contains("inject") || s.Contains("vial") || s.Contains("ampoule")) return "Injection";
        if (s.Contains("cream") || s.Contains("ointment") || s.Contains("gel")
            || s.Contains("lotion")) return "Ointment/Cream";
        if (s.Contains("drop")) return "Drops";
        if (s.Contains("device") || s.Contains("strip test")
            || s.Contains("monitor") || s.Contains("thermometer")) return "Equipment";
        // Only the literal word "other" maps to Other. Unrecognised text gives null, so FormOf can
        // try the next source.
        return s == "other" ? "Other" : null;
    }

    /// <summary>One item as the Medicine Master knows it.</summary>
    public static NewMedicine ToMaster(Item item) => new(
        item.Name, item.Composition, item.Manufacturer, item.Pack, item.Form,
        item.Schedule, item.Mrp > 0 ? item.Mrp : null, item.Hsn, item.TaxRate);

    /// <summary>Whether an item answers a search, by its name, salt or maker, its schedule or its barcode.</summary>
    public static bool Matches(Item item, string query)
    {
        // A blank query matches every item.
        if (query.Trim().Length == 0) return true;
        // A query made only of punctuation gives an empty key, which skips the name, salt and
        // maker checks. The schedule and barcode checks still run.
        var key = Key(query);
        return (key.Length > 0
                && (Key(item.Name).Contains(key, StringComparison.Ordinal)
                    || Key(item.Composition).Contains(key, StringComparison.Ordinal)
                    || Key(item.Manufacturer).Contains(key, StringComparison.Ordinal)))
            || ScheduleLabel(item.Schedule).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
            || item.Barcode == query.Trim();
    }
}

/// <summary>A unit offered for choosing: its key and its label.</summary>
public sealed record UnitChoice(string Id, string Label);
