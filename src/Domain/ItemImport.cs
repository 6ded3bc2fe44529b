using System.Text;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.Domain;

/// <summary>
/// Items come in as a spreadsheet: the name, the salt, who made it, what it
/// costs, what it sells for, the schedule, and whatever opening stock the pack
/// comes with. Headers are matched loosely, every column can be empty, and a
/// row that lacks what it needs is marked with its problem.
/// </summary>
public static class ItemImport
{
    /// <summary>The headers of the template.</summary>
    public static readonly string[] Headers =
    [
        "Medicine Name", "Composition", "Manufacturer", "Drug Form", "Schedule Group",
        "Default Pack/Unit", "Pcs per Pack", "Packs per Box", "HSN Code", "GST %",
        "Reference Purchase Price", "Reference MRP", "Opening Stock Qty",
        "Batch Number", "Expiry Date",
    ];

    /// <summary>A blank file to fill in: the headers and one sample row.</summary>
    public static string Template() => Reports.Csv([
        Headers,
        ["Paracetamol 500mg", "Paracetamol 500mg", "Micro Labs", "Tablet", "OTC",
         "Strip of 10", "10", "10", "3004", "5", "19", "28", "100", "PC1001", "12/27"],
    ]);

    /// <summary>One line of a csv, honouring quoted fields and doubled quotes.</summary>
    public static List<string> SplitLine(string line)
    {
        var cols = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        // Each quote toggles quoting, except that a doubled quote inside a quoted field adds one
        // literal quote and skips the second. For example, `"a,""b""",c` gives `a,"b"` and `c`.
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                // Fields are trimmed, so spaces around commas are dropped.
                cols.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else cur.Append(c);
        }
        // The last field is always added, so an empty line still yields one empty column.
        cols.Add(cur.ToString().Trim());
        return cols;
    }

    /// <summary>The rows of a csv, each checked for what it lacks.</summary>
    public static List<Row> Parse(string text, DateOnly today)
    {
        // Strips a leading byte-order mark, accepts CRLF or LF line ends and drops blank lines.
        // Each line is split on its own, so a quoted field cannot span lines.
        var lines = text.TrimStart('\uFeff')
            .Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        // A header with no data rows, or an empty file, gives no rows.
        if (lines.Count < 2) return [];
        var head = SplitLine(lines[0]).Select(h => h.ToLowerInvariant()).ToList();
        // Headers are matched by substring, and the first header containing any of the names wins.
        // A missing header gives -1.
        int Col(params string[] names) => head.FindIndex(h => names.Any(n => h.Contains(n)));
        // Headers containing "per" are excluded, so "Pcs per Pack" and "Packs per Box" are not
        // taken as the packing column.
        int PackingCol() => head.FindIndex(h => (h.Contains("pack") || h.Contains("unit")) && !h.Contains("per"));
        var name = Col("medicine name", "name");
        var comp = Col("composition", "salt");
        var mfr = Col("manufacturer", "brand", "company");
        var form = Col("drug form", "form", "category");
        var schedule = Col("schedule");
        var pack = PackingCol();
        var hsn = Col("hsn");
        var perPack = Col("pcs per pack", "per strip", "pieces per");
        var perBox = Col("packs per box", "per box");
        var gst = Col("gst");
        var cost = Col("purchase price", "cost");
        var mrp = Col("mrp");
        var qty = Col("opening stock", "qty", "quantity");
        var batch = Col("batch");
        var expiry = Col("expiry");
        var rows = new List<Row>();
        foreach (var cols in lines.Skip(1).Select(SplitLine))
        {
            // A missing column, a short row or an empty cell all take the fallback.
            string Get(int i, string fallback = "") => i >= 0 && i < cols.Count && cols[i].Length > 0 ? cols[i] : fallback;
            var row = new Row
            {
                Name = Get(name), Composition = Get(comp), Manufacturer = Get(mfr),
                Form = Catalog.FormOf(Get(form, "Tablet")),
                Schedule = Catalog.ScheduleCode(Get(schedule, "OTC")),
                Pack = Get(pack, "1 Unit"), Hsn = Get(hsn, "3004"),
                PerPack = Get(perPack), PerBox = Get(perBox),
                Gst = Get(gst, Catalog.DefaultGstText), Cost = Get(cost, "0"), Mrp = Get(mrp, "0"),
                Qty = Get(qty, "0"), Batch = Get(batch), Expiry = Get(expiry),
            };
            // Only the first problem found is recorded, in this order. A row with a problem is
            // still returned, with Valid false.
            if (row.Name.Length == 0)
                row.Problem = "No medicine name";
            else if (!Catalog.GstSlabs.Contains(Money.Num(row.Gst)))
                row.Problem = "GST must be 0, 5, 12, 18 or 28";
            else if (row.HasStock)
            {
                var date = Dates.ParseExpiry(row.Expiry);
                if (row.Batch.Length == 0)
                    row.Problem = "Stock without a batch number";
                else if (date is null)
                    row.Problem = "Stock without a readable expiry";
                else if (date <= today)
                    row.Problem = "Expired stock";
                else if (Money.Num(row.Mrp) <= 0)
                    row.Problem = "Stock without an MRP";
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>One row of the sheet, still in its own words until it is confirmed.</summary>
    public sealed class Row
    {
        public string Name { get; set; } = "";
        public string Composition { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Form { get; set; } = "Tablet";
        public string Schedule { get; set; } = "OTC";
        public string Pack { get; set; } = "1 Unit";
        public string PerPack { get; set; } = "";
        public string PerBox { get; set; } = "";
        public string Hsn { get; set; } = "3004";
        public string Gst { get; set; } = Catalog.DefaultGstText;
        public string Cost { get; set; } = "0";
        public string Mrp { get; set; } = "0";
        public string Qty { get; set; } = "0";
        public string Batch { get; set; } = "";
        public string Expiry { get; set; } = "";
        public string Problem { get; set; } = "";
        public bool Valid => Problem.Length == 0;

        /// <summary>
        /// Unreadable or non-positive quantities mean no opening stock.
        /// </summary>
        public bool HasStock => Money.Num(Qty) > 0;

        /// <summary>The row's packing, built from what was written down.</summary>
        public Packing Packing()
        {
            var guessed = Domain.Packing.FromText(Pack, Form);
            // The casts truncate, so "2.5" counts as 2.
            var per = (int)Money.Num(PerPack);
            var packs = (int)Money.Num(PerBox);
            // A row counts as sold in strips when the pack says "strip", more than one piece per
            // pack is given, or the pack text names several pieces (a blister of 10).
            var strips = Pack.Contains("strip", StringComparison.OrdinalIgnoreCase) || per > 1 || guessed.PerPack > 1;
            if (!strips)
                return Domain.Packing.Make(guessed.Pack == "Strip" ? "Unit" : guessed.Pack,
                    null, 1, packs > 0 ? packs : guessed.PerBox, false);
            // Capsule strips come from the form or the guessed base. Everything else is counted in
            // tablets.
            var @base = Form.StartsWith("Cap", StringComparison.OrdinalIgnoreCase)
                ? "Cap" : guessed.Base == "Cap" ? "Cap" : "Tab";
            return Domain.Packing.Make("Strip", @base,
                per > 0 ? per : guessed.PerPack > 1 ? guessed.PerPack : 10,
                packs > 0 ? packs : guessed.PerBox, true);
        }
    }
}
