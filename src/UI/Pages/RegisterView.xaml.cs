/*
 * Code-behind for a register page, plus its row record.
 */
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

public partial class RegisterView : UserControl { public RegisterView() => InitializeComponent(); }

/// <summary>
/// One register entry, with every column already formatted as text.
/// </summary>
public sealed record RegisterRow(string Date, string Bill, string Medicine, string Batch, string Schedule,
                                 string Qty, string Doctor, string Patient, string RxNo);
