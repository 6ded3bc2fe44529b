using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.UI.Modals;

/// <summary>Change the phone number the login uses, and optionally the one printed on the bill.</summary>
public sealed partial class ChangeMobileVm : ModalVm
{
    public ChangeMobileVm(Shell shell) : base(shell) { }
    [ObservableProperty] private string mobile = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NotBusy))] private bool busy;
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string error = "";

    /// <summary>Also put the new number on the bill - the login's number and the bill's are kept apart. On by default.</summary>
    [ObservableProperty] private bool alsoOnBill = true;

    /// <summary>The number on the bill now.</summary>
    public string Current => Books.Company.Mobile.Length > 0 ? Books.Company.Mobile : "not set";
    public bool NotBusy => !Busy;

    public override void Submit() => Save();

    [RelayCommand]
    async Task Save()
    {
        Error = "";
        // Spaces, dashes and a "+" are dropped; only ASCII digits are kept.
        string digits = new(Mobile.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 10) { Error = "Type the 10-digit mobile number."; return; }
        // Keeps the last ten digits, so a country prefix falls away: "+91 98765 43210" gives
        // "9876543210".
        digits = digits[^10..];
        if (Password.Length == 0) { Error = "Type the password of " + Shell.Session.Email + "."; return; }

        Busy = true;
        // A non-null result is the reason the change was refused, shown as it is.
        string? refused = await CymeNia.Api.Account.ChangeMobileAsync(Shell.Session.Email, Password, digits);
        Busy = false;
        if (refused is not null) { Error = refused; return; }

        // The bill is changed only after the login change is accepted, and from a copy, so Books
        // is not altered unless the save goes through.
        if (AlsoOnBill)
        {
            Company company = ShopBooks.Clone(Books.Company);
            company.Mobile = digits;
            await Shell.SaveAsync(new Change("Owner mobile").Whole("company", company));
        }

        Close();
        Shell.Notify("Mobile number changed to " + digits);
        Shell.RefreshPerson();
    }
}
