/*
 * Builds and prints WPF FlowDocuments: a sale bill laid out for a 58 mm or 80 mm thermal slip or
 * an A4 page, and a generic report of labelled figures with an optional table. Receipt builds the
 * bill with ReceiptDocument and sends it straight to the queue that Queue finds from the locally
 * saved printer name, or to the dialog's default queue when none matches. WithDialog lets the user
 * pick a printer and resizes any document to that printer's printable area. Center, Pair and Rule
 * each append one block to the end of the document, so the order of calls is the order on paper.
 * Printers lists the same full queue names that Queue matches against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.UI;

/// <summary>
/// Prints: thermal slip (58mm / 80mm) or A4 — per Settings → Print.
/// Width is FlowDocument PageWidth in WPF device-independent units (1/96 in).
///   58mm = 219.2 · 80mm = 302.4 · A4 = 793.7×1122.5
/// </summary>
public static class Print
{
    /// <summary>
    /// Any value other than "58" or "A4", including an empty one, gets the 80 mm width. Each figure
    /// is millimetres / 25.4 × 96; for example, 58 / 25.4 × 96 = 219.21.
    /// </summary>
    public static double PaperWidth(string paper) => paper switch
    {
        "58" => 219.21259842519686,
        "A4" => 793.7007874015749,
        _ => 302.3622047244095,
    };

    /// The slip goes to the chosen printer silently — no dialog per bill.
    public static void Receipt(ShopBooks books, Invoice invoice, Shell shell)
    {
        // Any exception from building or printing is turned into a notification rather than
        // thrown, and `shell?.` also tolerates a null shell.
        try
        {
            var doc = ReceiptDocument(books, invoice);
            var printer = Queue();
            // PrintDocument is called without ShowDialog, so nothing is asked per bill; with no
            // matching queue the dialog's default queue is used.
            var pd = new PrintDialog();
            if (printer is not null)
            {
                pd.PrintQueue = printer;
            }
            // The slip keeps its own paper width here, unlike WithDialog, which resizes the
            // document to the printable area.
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Bill " + invoice.No);
        }
        catch (Exception ex)
        {
            shell?.Notify("The bill is saved, but it did not print: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false and prints nothing when the user cancels; otherwise it changes the given
    /// document's page size before printing.
    /// </summary>
    public static bool WithDialog(FlowDocument doc, string title)
    {
        var pd = new PrintDialog();
        var printer = Queue();
        if (printer is not null)
        {
            pd.PrintQueue = printer;
        }
        if (pd.ShowDialog() != true)
        {
            return false;
        }
        // Sizing the page to the chosen printer's printable area, with an infinite column width,
        // makes the content one column across the full page.
        doc.PageWidth = pd.PrintableAreaWidth;
        doc.PageHeight = pd.PrintableAreaHeight;
        doc.ColumnWidth = double.PositiveInfinity;
        pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
        return true;
    }

    public static PrintQueue? Queue()
    {
        // An empty saved name means "use the default printer", shown by returning null.
        string name = Local.Current.PrinterName;
        if (name.Length == 0)
        {
            return null;
        }
        try
        {
            using var server = new LocalPrintServer();
            // Searches both local and connected network queues and needs an exact FullName match;
            // if nothing matches the result is null.
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => q.FullName == name);
        }
        catch (Exception)
        {
            // Any failure to reach the print server also yields null, so callers fall back to the
            // default queue.
            return null;
        }
    }

    public static List<string> Printers()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName)
                .ToList();
        }
        catch (Exception)
        {
            // On failure the list is empty rather than an error.
            return new List<string>();
        }
    }

    // ---- slip ---------------------------------------------------------------

    public static FlowDocument ReceiptDocument(ShopBooks books, Invoice inv)
    {
        PrintSettings print = books.Settings.Print;
        Company co = books.Company;
        bool a4 = print.Paper == "A4";
        double width = PaperWidth(print.Paper);
        // Font size is 9.5 for 58 mm, 12 for A4 and 11 for 80 mm.
        double size = print.Paper == "58" ? 9.5 : a4 ? 12 : 11;

        var doc = new FlowDocument
        {
            PageWidth = width,
            PagePadding = new Thickness(a4 ? 40 : 6),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily(a4 ? "Segoe UI" : "Consolas"),
            FontSize = size,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };
        // A slip's height is estimated from the rows it will hold: 24 fixed rows, 2.4 per line and
        // 2 for a doctor, at size × 1.75 each, plus 50 for a logo. For example, 80 mm with 3
        // lines, no doctor and a logo gives (24 + 7.2) × 11 × 1.75 + 50 = 650.6. A4 uses the fixed
        // page height.
        doc.PageHeight = a4 ? 1122.5196850393702 : (24 + inv.Lines.Count * 2.4 + (inv.DoctorName.Length > 0 ? 2 : 0)) * size * 1.75 + (print.PrintLogo && co.Logo.Length > 0 ? 50 : 0);

        if (print.PrintLogo)
        {
            // Logo returns null for empty or undecodable data, so a bad logo just leaves the image
            // out.
            BitmapImage? logo = Logo(co.Logo);
            if (logo is not null)
            {
                doc.Blocks.Add(new BlockUIContainer(new Image { Source = logo, Height = a4 ? 64 : 40, HorizontalAlignment = HorizontalAlignment.Center }));
            }
        }

        Center(doc, co.Name.Length > 0 ? co.Name : "Pharmacy", size + 4, FontWeights.Bold);
        if (print.ShowAddress && co.Address.Length > 0)
        {
            Center(doc, co.Address, size);
        }
        if (co.Mobile.Length > 0)
        {
            Center(doc, "Ph: " + co.Mobile, size);
        }
        var ids = new List<string>();
        if (print.ShowGstin && co.Gstin.Length > 0)
        {
            ids.Add("GSTIN " + co.Gstin);
        }
        if (print.ShowDl && co.Dl20.Length > 0)
        {
            ids.Add("DL No. " + co.Dl20 + (co.Dl21.Length > 0 ? " / " + co.Dl21 : ""));
        }
        if (ids.Count > 0)
        {
            Center(doc, string.Join(" · ", ids), size - 1);
        }
        TaxSettings tax = books.Settings.Tax;
        // GstCharged chooses the heading; with no GST, the composition registration gets its own
        // required wording.
        Center(doc, inv.GstCharged ? "TAX INVOICE" : "BILL OF SUPPLY", size, FontWeights.Bold);
        if (!inv.GstCharged)
        {
            Center(doc, tax.Registration == "Composition" ? "Composition taxable person, not eligible to collect tax on supplies" : "GST not charged", size - 2);
        }
        Rule(doc);

        // If the stored time cannot be read, the current time is printed instead.
        Pair(doc, "Bill " + inv.No, (Dates.Instant(inv.Time) ?? DateTime.Now).ToString("dd MMM yyyy, h:mm tt"), size);
        Pair(doc, "Customer", inv.PartyName.Length > 0 ? inv.PartyName : "Walk-in", size);
        if (inv.PartyMobile.Length > 0)
        {
            Pair(doc, "Mobile", inv.PartyMobile, size);
        }
        if (inv.DoctorName.Length > 0)
        {
            Pair(doc, "Doctor", inv.DoctorName + (inv.DoctorRegNo.Length > 0 ? " (" + inv.DoctorRegNo + ")" : ""), size);
        }
        if (inv.PatientName.Length > 0)
        {
            Pair(doc, "Patient", inv.PatientName + (inv.PatientAge.Length > 0 ? ", " + inv.PatientAge : ""), size);
        }
        Rule(doc);

        var table = new Table { CellSpacing = 0 };
        bool hsn = tax.ShowHsnOnBill;
        // The first column is always left-aligned. On A4 the text columns are left-aligned too
        // (Item, HSN, Batch, Exp with HSN, so i < 4; otherwise i < 3), and the numeric columns are
        // right-aligned.
        TableRow Row(string[] cells, bool head)
        {
            var tr = new TableRow();
            for (int i = 0; i < cells.Length; i++)
            {
                var p = new Paragraph(new Run(cells[i])) { Margin = new Thickness(0, 1, 0, 1), TextAlignment = i == 0 || a4 && i < (hsn ? 4 : 3) ? TextAlignment.Left : TextAlignment.Right };
                if (head)
                {
                    p.FontWeight = FontWeights.Bold;
                }
                tr.Cells.Add(new TableCell(p));
            }
            return tr;
        }
        // Star widths are proportional, and their count must match the headers and cells: 8 with
        // HSN, 7 without, 4 on a slip.
        double[] widths = a4
            ? (hsn
                ? new double[] { 3, 0.8, 1.1, 1, 0.9, 0.6, 1, 1.1 }
                : new double[] { 3, 1.1, 1, 0.9, 0.6, 1, 1.1 })
            : new double[] { 3, 1.1, 1, 1.2 };
        foreach (double w in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }
        var group = new TableRowGroup();
        group.Rows.Add(Row(a4
            ? (hsn ? new[] { "Item", "HSN", "Batch", "Exp", "Qty", "GST%", "Rate", "Amount" } : new[] { "Item", "Batch", "Exp", "Qty", "GST%", "Rate", "Amount" })
            : new[] { "Item", "Qty", "Rate", "Amount" }, true));
        foreach (Line l in inv.Lines)
        {
            // A slip has only four columns, so batch, expiry and HSN go on a second, indented line
            // under the item name. `name` is used only for slips and `cells` only for A4.
            string name = l.Name + (a4 ? "" : "\n " + l.BatchNo + " Exp " + Dates.Month(l.Expiry) + (hsn && l.Hsn.Length > 0 ? " HSN " + l.Hsn : ""));
            string[] cells = hsn
                ? new[] { l.Name, l.Hsn, l.BatchNo, Dates.Month(l.Expiry), l.QtyText, l.TaxRate.ToString("0.##"), Money.Fmt(l.Rate), Money.Fmt(l.Amount) }
                : new[] { l.Name, l.BatchNo, Dates.Month(l.Expiry), l.QtyText, l.TaxRate.ToString("0.##"), Money.Fmt(l.Rate), Money.Fmt(l.Amount) };
            group.Rows.Add(Row(a4
                ? cells
                : new[] { name, l.QtyText, Money.Fmt(l.Rate), Money.Fmt(l.Amount) }, false));
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
        Rule(doc);

        if (inv.GstCharged)
        {
            // "Taxable value", not "Subtotal" — taxable value + GST = Total, which
            // reconciles on the printed slip.
            Pair(doc, "Taxable value", Money.Fmt(inv.Subtotal), size);
            if (tax.ShowTaxSplit)
            {
                // CGST is the rounded half of the tax and SGST takes the remainder, so the two
                // always add up to inv.Tax. For example, a tax of 10.01 whose half rounds to 5.01
                // leaves 5.00 for SGST.
                Pair(doc, "CGST", Money.Fmt(Money.Round(inv.Tax / 2)), size);
                Pair(doc, "SGST", Money.Fmt(inv.Tax - Money.Round(inv.Tax / 2)), size);
            }
            else
            {
                Pair(doc, "GST", Money.Fmt(inv.Tax), size);
            }
        }
        // A discount line appears only when the discount is positive.
        if (inv.Discount > 0)
        {
            Pair(doc, "Discount", "- " + Money.Fmt(inv.Discount), size);
        }
        Pair(doc, "TOTAL", "Rs " + Money.Fmt(inv.Total), size + 2, FontWeights.Bold);
        Center(doc, Money.Words(inv.Total), size - 1);
        // A positive due amount is shown next to the payment mode.
        Pair(doc, "Payment", inv.PayMode.ToUpperInvariant() + (inv.Due > 0 ? " (due " + Money.Fmt(inv.Due) + ")" : ""), size);
        Rule(doc);
        Center(doc, print.Footer.Length > 0 ? print.Footer : "Thank you, get well soon!", size);
        return doc;
    }

    /// <summary>
    /// Appends a centred paragraph with thin margins; the weight defaults to normal.
    /// </summary>
    static void Center(FlowDocument doc, string text, double size, FontWeight? weight = null)
    {
        doc.Blocks.Add(new Paragraph(new Run(text)) { TextAlignment = TextAlignment.Center, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Margin = new Thickness(0, 1, 0, 1) });
    }

    /// <summary>
    /// One left and one right-aligned cell, split 1 : 1.4 across the width; the font size and
    /// weight apply to both sides.
    /// </summary>
    static void Pair(FlowDocument doc, string left, string right, double size, FontWeight? weight = null)
    {
        var table = new Table { CellSpacing = 0, FontSize = size, FontWeight = weight ?? FontWeights.Normal };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(new Run(left)) { Margin = new Thickness(0) }));
        row.Cells.Add(new TableCell(new Paragraph(new Run(right)) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// An empty paragraph whose bottom border draws the line; FontSize 1 keeps its own height
    /// small.
    /// </summary>
    static void Rule(FlowDocument doc)
    {
        doc.Blocks.Add(new Paragraph { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 3, 0, 3), FontSize = 1 });
    }

    public static BitmapImage? Logo(string base64)
    {
        if (base64.Length == 0)
        {
            return null;
        }
        try
        {
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image immutable
            // so it can be used across threads.
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception)
        {
            // Invalid base64 or image data ends here as null.
            return null;
        }
    }

    // ---- reports ------------------------------------------------------------

    public static FlowDocument Report(ShopBooks books, string title, string period, IEnumerable<(string, string)> figures, string[]? head = null, IEnumerable<string[]>? rows = null)
    {
        // No page size is set here; WithDialog sets it from the chosen printer.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            PagePadding = new Thickness(48),
        };
        doc.Blocks.Add(new Paragraph(new Run(books.Company.Name)) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        if (books.Company.Gstin.Length > 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("GSTIN " + books.Company.Gstin)) { Margin = new Thickness(0) });
        }
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 0) });
        doc.Blocks.Add(new Paragraph(new Run(period)) { Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) });
        foreach ((string k, string v) in figures)
        {
            Pair(doc, k, v, 13);
        }
        // When head is given, rows must not be null, and there is one equal-width column per
        // header.
        if (head is not null)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 16, 0, 0) };
            foreach (string _ in head)
            {
                table.Columns.Add(new TableColumn());
            }
            var group = new TableRowGroup();
            var h = new TableRow { FontWeight = FontWeights.Bold };
            foreach (string c in head)
            {
                h.Cells.Add(new TableCell(new Paragraph(new Run(c))) { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            group.Rows.Add(h);
            foreach (string[] r in rows!)
            {
                var tr = new TableRow();
                foreach (string c in r)
                {
                    tr.Cells.Add(new TableCell(new Paragraph(new Run(c))));
                }
                group.Rows.Add(tr);
            }
            table.RowGroups.Add(group);
            doc.Blocks.Add(table);
        }
        // Every report ends with a grey line showing when it was printed.
        doc.Blocks.Add(new Paragraph(new Run($"Printed {DateTime.Now:d MMM yyyy, h:mm tt} · SolleTro")) { Foreground = Brushes.Gray, Margin = new Thickness(0, 24, 0, 0), FontSize = 10 });
        return doc;
    }
}
