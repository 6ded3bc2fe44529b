/*
 * Holds one editable opening-stock batch row as bindable strings with per-cell error flags. Sync
 * copies the cell values into the row's single Input object and returns it, Mark raises a flag by
 * a lowercase key, and a later edit to that cell lowers the flag again through the
 * property-changed override.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

public sealed partial class OpeningRowVm : ObservableObject {
  [ObservableProperty] private int   index;
  [ObservableProperty] private bool  canRemove;
  [ObservableProperty] private bool  errBatch, errExpiry, errQty, errRate, errMrp, errSell;

  /// <summary>
  /// Created once per row; each Sync overwrites and returns this same instance rather than a new
  /// one.
  /// </summary>
  public BatchInput Input { get; } = new();

  [ObservableProperty] private string batch = "";
  [ObservableProperty] private string expiry = "";
  [ObservableProperty] private string qty = "";
  [ObservableProperty] private string rate = "";
  [ObservableProperty] private string mrp = "";
  [ObservableProperty] private string sell = "";
  [ObservableProperty] private string rack = "";
  [ObservableProperty] private string unit = Packing.PackUnit;
  [ObservableProperty] private List<UnitChoice> unitChoices = [];
  [ObservableProperty] private string conv = "";

  public BatchInput Sync() {
    Input.BatchNo = Batch; Input.Expiry = Expiry; Input.Qty = Qty;
    Input.Rate = Rate; Input.Mrp = Mrp; Input.Sell = Sell;
    Input.Rack = Rack; Input.Unit = Unit;
    return Input;
  }

  /// <summary>
  /// Keys are lowercase, unlike the property names, and an unknown key such as "rack" or "unit"
  /// sets no flag.
  /// </summary>
  public void Mark(string field) {
    switch (field) {
      case "batch":  ErrBatch  = true; break;
      case "expiry": ErrExpiry = true; break;
      case "qty":    ErrQty    = true; break;
      case "rate":   ErrRate   = true; break;
      case "mrp":    ErrMrp    = true; break;
      case "sell":   ErrSell   = true; break;
    }
  }

  // Editing a cell clears its error outline.
  protected override void OnPropertyChanged(PropertyChangedEventArgs e) {
    base.OnPropertyChanged(e);
    // Setting an Err flag re-enters this method with its own name, which matches no case, so the
    // clearing cannot loop.
    switch (e.PropertyName) {
      case "Batch":  ErrBatch  = false; break;
      case "Expiry": ErrExpiry = false; break;
      case "Qty":    ErrQty    = false; break;
      case "Rate":   ErrRate   = false; break;
      case "Mrp":    ErrMrp    = false; break;
      case "Sell":   ErrSell   = false; break;
    }
  }
}
