/*
 * Holds one display row as an immutable record, pairing an optional Medicine and an optional Item
 * with preformatted text and flags; HasComposition is computed from Composition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.Api;

namespace CymeNia.UI.Pages;

/// <summary>
/// Master and Mine are both nullable, so code reading a row must check each before use.
/// </summary>
public sealed record MasterRow(Medicine? Master, Item? Mine, string Name, string Composition, string Manufacturer,
    string Form, string Schedule, string ScheduleColor, string ScheduleBg, string Hsn, string Mrp,
    string Stock, string StockColor, bool NoStock, bool InStore, string Packing)
{
    /// <summary>True when composition is a real value (not blank / the placeholder text).</summary>
    public bool HasComposition => Catalog.CompositionKey(Composition).Length > 0 && Composition != "No composition set";
}
