using System.Text.RegularExpressions;
using CymeNia.Books;

namespace CymeNia.Domain;

/// How a medicine is packed — set once on the medicine. Works for any pack size and any base:
///
///   Strip of 6 Tab   Strip of 10 Cap   Strip of 4 Tab   Bottle   Box of 10 Strip
///
/// Generic on purpose — pharmacies stock antibiotics, syrups, cream, drops, insulin, solutions,
/// consumables. Nothing is hardcoded to "a 6-tablet strip".
///
/// Loose selling is a per-medicine choice, not a type: when Loose is on, a "strip of 6" sells
/// one tablet at a time; when it's off, the staff sell whole strips only. A box is always whole.
public sealed partial record Packing(string Base, string Pack, int PerPack, string Box, int PerBox, bool Loose)
{
    public const string Pcs = "pcs", PackUnit = "pack", BoxUnit = "box";
    public static readonly string[] PackTypes = ["Strip", "Bottle", "Tube", "Jar", "Vial", "Sachet", "Unit"];
    /// What a "loose" item is measured in — new ones are typed, legacy ones are recognised.
    public static readonly string[] LooseUnits = ["Tab", "Cap"];

    [GeneratedRegex(@"(strip|blister|bottle|tube|jar|vial|ampoule|sachet|packet|pack|unit|box)\s*of\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex PackOf();

    /// <summary>
    /// Loose is ignored when a pack holds a single unit, so "Strip of 1" never offers tablet sales.
    /// </summary>
    public bool SellsLoose => Loose && PerPack > 1;

    /// pcs per unit.
    public int Factor(string unit) => unit switch { Pcs => 1, BoxUnit => PerPack * PerBox, _ => PerPack };
    public string Name(string unit) => unit switch { Pcs => Base, BoxUnit => Box, _ => Pack };

    /// "2 Strip + 3 Tab" — the pack-first label that never erases the pack layer.
    public string Format(double baseQty)
    {
        // Negative quantities print as zero, and fractions are rounded before splitting, e.g. 23
        // with 10 per strip gives "2 Strip + 3 Tab".
        var n = (long)Math.Max(0, Math.Round(baseQty));
        // With one unit per pack the base layer is not shown; the quantity is counted in packs.
        if (PerPack <= 1) return $"{n} {Pack}";
        long packs = n / PerPack, loose = n % PerPack;
        return $"{packs} {Pack}" + (loose > 0 ? $" + {loose} {Base}" : "");
    }

    public string Text => ((PerPack > 1 ? $"{PerPack} {Base}/{Pack} · " : "") + $"{PerBox} {Pack}/{Box}") + (SellsLoose ? " · loose OK" : "");

    /// The plain-words summary for the packing editor: "1 Strip = 4 Tab · 1 Box = 10 Strip = 40 Tab".
    /// Never "1 Strip = 5 Strip".
    public string Preview =>
        ((PerPack > 1 ? $"1 {Pack} = {PerPack} {Base} · " : "")
        + $"1 {Box} = {PerBox} {Pack}" + (PerPack > 1 ? $" = {PerPack * PerBox} {Base}" : "")
        + (SellsLoose ? " · loose sale allowed" : PerPack > 1 ? " · loose sale not allowed" : ""));

    /// The sales unit list: box · strip · tablet — always "box, strip, then tab".
    public List<UnitChoice> Choices
    {
        get
        {
            var c = new List<UnitChoice>();
            // The box entry is left out when a box holds one pack, since it would repeat the pack
            // entry.
            if (PerBox > 1) c.Add(new(BoxUnit, $"{Box} · {PerPack * PerBox}"));
            c.Add(new(PackUnit, Pack + (PerPack > 1 ? $" · {PerPack}" : "")));
            if (PerPack > 1) c.Add(new(Pcs, Base));
            return c;
        }
    }

    /// Buying unit is the box when a box holds more than one pack, else the pack.
    public string BuyingUnit => PerBox > 1 ? BoxUnit : PackUnit;
    public string PackText => PerPack <= 1 ? "1 " + Pack : $"{Pack} of {PerPack} {Base}";

    /// Strip medicines measure in their own unit (Tab or Cap).
    public static Packing Make(string packType, string baseUnit, int perPack, int perBox, bool loose)
    {
        var p = PackTypes.FirstOrDefault(x => string.Equals(x, packType?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Strip";
        bool isStrip = p == "Strip";
        int pp = isStrip ? Math.Max(1, perPack) : 1;
        var @base = LooseUnits.FirstOrDefault(u => string.Equals(u, baseUnit?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Tab";
        // Only strips keep a loose base unit; every other pack type is its own base with one unit
        // per pack, and loose is forced off.
        return new Packing(isStrip ? @base : p, p, pp, "Box", Math.Max(1, perBox), isStrip && loose && pp > 1);
    }

    public static Packing Of(Item item)
    {
        if (item is null) return FromText(null);
        // a typed item is authoritative — it keeps its own packing even with
        // "of 10" marketing text; legacy items have no stamp and parse the text.
        if (item.PackType.Length > 0) return Make(item.PackType, item.BaseUnit, item.PerPack, item.PerBox, item.Loose);
        return FromText(item.Pack, item.Form);
    }

    /// "Strip of 10", "Cap Strip of 10", "Bottle of 120 ml", "Tube of 30 gm".
    /// Anything unclear falls to the Unit ladder.
    public static Packing FromText(string? pack, string? form = null)
    {
        var t = pack ?? "";
        var m = PackOf().Match(t);
        // Text without "<kind> of <number>" gives a whole-only Unit with 10 per box.
        if (!m.Success) return new Packing("Unit", "Unit", 1, "Box", 10, false);
        var kind = m.Groups[1].Value.ToLowerInvariant();
        if (kind is "strip" or "blister")
        {
            // Non-numeric or zero counts fall back to 10 per strip, so a parsed strip always has
            // at least one unit per pack.
            int pp = int.TryParse(m.Groups[2].Value, out var n) && n > 0 ? n : 10;
            // Capsule base is chosen when the pack text mentions "cap" anywhere or the form starts
            // with "Cap"; otherwise the base is Tab.
            bool cap = t.Contains("cap", StringComparison.OrdinalIgnoreCase) || (form ?? "").StartsWith("Cap", StringComparison.OrdinalIgnoreCase);
            // a strip is loose-by-default when there are loose units; "Strip of 1" is whole-only.
            return new Packing(cap ? "Cap" : "Tab", "Strip", pp, "Box", 10, pp > 1);
        }
        // Ampoules map to Vial and packets to Sachet; a matched "pack", "unit" or "box" becomes
        // the Unit ladder.
        var single = kind switch { "bottle" => "Bottle", "tube" => "Tube", "jar" => "Jar", "vial" or "ampoule" => "Vial", "sachet" or "packet" => "Sachet", _ => "Unit" };
        // Unit packing uses 10 per box and other single packs use 12, matching the no-match
        // fallback above.
        return new Packing(single, single, 1, "Box", single == "Unit" ? 10 : 12, false);
    }

    /// Stamp the packing onto an Item (the structured truth lives on the medicine).
    public void Stamp(Item item)
    {
        // Loose is written as stored, not SellsLoose, so reading the item back through Make keeps
        // the same value.
        item.PackType = Pack; item.BaseUnit = Base; item.PerPack = PerPack; item.PerBox = PerBox; item.Loose = Loose;
    }
}
