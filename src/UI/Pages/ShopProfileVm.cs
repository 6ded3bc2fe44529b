/*
 * Edits the shop's company details, print options and bill prefix. The constructor loads them from
 * Books into observable fields that the page binds to. The logo is held twice: _logo keeps the
 * base64 text that is saved, and Logo is the displayed image built from that text by Print.Logo.
 * Save checks the name, GSTIN and prefix, writes the edits onto the objects returned by
 * ShopBooks.Clone, and passes both to Shell.SaveAsync in one Change.
 */
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

public sealed partial class ShopProfileVm : PageVm
{
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string mobile = "";
    [ObservableProperty] private string gstin = "";
    [ObservableProperty] private string pan = "";
    [ObservableProperty] private string dl20 = "";
    [ObservableProperty] private string dl21 = "";
    [ObservableProperty] private DateTime? validTill;
    [ObservableProperty] private string prefix = "INV-";
    [ObservableProperty] private bool showAddress, showGst, showDl;
    [ObservableProperty] private string footer = "";
    [ObservableProperty] private BitmapImage? logo;
    [ObservableProperty] private string error = "";
    /// <summary>
    /// Base64 text written to company.Logo on Save; an empty string after RemoveLogo stands for no
    /// logo.
    /// </summary>
    private string? _logo;

    public string Initials => Staff.Initials(Name);
    public bool HasLogo => Logo is not null;

    /// <summary>
    /// HasLogo is computed from Logo, so it needs its own change notification whenever Logo is set.
    /// </summary>
    partial void OnLogoChanged(BitmapImage? value) => OnPropertyChanged(nameof(HasLogo));

    public ShopProfileVm(Shell shell) : base(shell)
    {
        var c = Books.Company;
        var s = Books.Settings.Print;
        // Falls back to the session's shop name when the stored company name is empty.
        Name = c.Name.Length > 0 ? c.Name : shell.Session.ShopName;
        Address = c.Address; Mobile = c.Mobile; Gstin = c.Gstin; Pan = c.Pan;
        Dl20 = c.Dl20; Dl21 = c.Dl21;
        // A null parse leaves ValidTill empty; otherwise the date becomes midnight of that day.
        ValidTill = Dates.Parse(c.DlValidTill)?.ToDateTime(TimeOnly.MinValue);
        Prefix = Books.Settings.Invoice.Prefix;
        ShowAddress = s.ShowAddress; ShowGst = s.ShowGstin; ShowDl = s.ShowDl;
        Footer = s.Footer;
        _logo = c.Logo;
        Logo = Print.Logo(c.Logo);
    }

    [RelayCommand]
    private void ChangeLogo()
    {
        var dialog = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var shown = new BitmapImage();
            shown.BeginInit();
            shown.UriSource = new Uri(dialog.FileName);
            // Decoding at width 240 scales the picture before re-encoding, keeping the stored text
            // small; OnLoad reads the file fully during EndInit.
            shown.DecodePixelWidth = 240;
            shown.CacheOption = BitmapCacheOption.OnLoad;
            shown.EndInit();

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(shown));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            // Whatever format was picked, the stored logo is PNG bytes as base64.
            _logo = Convert.ToBase64String(stream.ToArray());
            Logo = Print.Logo(_logo);
        }
        catch (Exception ex) { Error = "That picture could not be read: " + ex.Message; }
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        // Save writes this empty string, not null, to company.Logo.
        _logo = "";
        Logo = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        Error = "";
        if (Name.Trim().Length == 0) { Error = "The shop needs a name - it heads every bill."; return; }
        var gstin = Gstin.Trim().ToUpperInvariant();
        // An empty GSTIN passes; otherwise it must be two digits, five letters, four digits, a
        // letter, a digit 1-9 or letter, a literal Z, then a digit or letter.
        if (gstin.Length > 0 &&
            !System.Text.RegularExpressions.Regex.IsMatch(gstin,
                @"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$"))
        { Error = "GSTIN format is invalid (15 characters, e.g. 19AABCM1234F1Z2)."; return; }

        var prefix = Prefix.Trim();
        if (prefix.Any(c => c is '"' or '#' or '\\'))
        { Error = "The bill prefix cannot have # \" or \\ in it."; return; }

        var company = ShopBooks.Clone(Books.Company);
        company.Name = Name.Trim();
        company.Address = Address.Trim();
        company.Mobile = Mobile.Trim();
        company.Gstin = gstin;
        // The first two GSTIN characters become the state code, so 19AABCM1234F1Z2 gives 19; with
        // no GSTIN the existing code is kept.
        company.StateCode = gstin.Length >= 2 ? gstin[..2] : company.StateCode;
        company.Pan = Pan.Trim().ToUpperInvariant();
        company.Dl20 = Dl20.Trim().ToUpperInvariant();
        company.Dl21 = Dl21.Trim().ToUpperInvariant();
        // No date saves an empty string.
        company.DlValidTill = ValidTill is { } d ? Dates.Iso(DateOnly.FromDateTime(d)) : "";
        company.Logo = _logo;

        var settings = ShopBooks.Clone(Books.Settings);
        settings.Print.ShowAddress = ShowAddress;
        settings.Print.ShowGstin = ShowGst;
        settings.Print.ShowDl = ShowDl;
        settings.Print.Footer = Footer.Trim();
        // A prefix that is blank after trimming falls back to INV-.
        settings.Invoice.Prefix = prefix.Length > 0 ? prefix : "INV-";

        // Company and settings go into a single Change, passed with the status text.
        await Shell.SaveAsync(
            new Change("Shop profile").Whole("company", company).Whole("settings", settings),
            "Shop profile saved");
    }
}
