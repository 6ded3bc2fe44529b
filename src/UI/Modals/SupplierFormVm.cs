/*
 * Collects supplier details as string properties bound to the form, checks them in Save, and only
 * when nothing fails hands off to Create. Create builds a Party, saves it through the shell,
 * closes the modal and passes the stored party to the callback. Each failed check adds a field
 * name to Bad and a message to Errors. The indexer over Bad lets the view mark fields, and
 * OnPropertyChanged clears a field's mark once it is edited. Gstin edits are uppercased with
 * spaces removed, and then set State and Pan.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

/// <summary>Quick form that creates a supplier and hands the new party back to the caller. The state starts on
/// the own company's GSTIN state; typing a GSTIN fills in the state and the PAN.</summary>
public sealed partial class SupplierFormVm(Shell shell, string name, Action<Party> created) : ModalVm(shell)
{
    /// <summary>
    /// Called only after the save succeeds, never on validation failure or a failed save.
    /// </summary>
    private readonly Action<Party> _created = created;

    [ObservableProperty] public partial string Name { get; set; } = name;
    [ObservableProperty] public partial string Alias { get; set; } = "";
    [ObservableProperty] public partial string Contact { get; set; } = "";
    [ObservableProperty] public partial string Mobile { get; set; } = "";
    [ObservableProperty] public partial string AltPhone { get; set; } = "";
    [ObservableProperty] public partial string Email { get; set; } = "";
    [ObservableProperty] public partial string Addr1 { get; set; } = "";
    [ObservableProperty] public partial string Addr2 { get; set; } = "";
    [ObservableProperty] public partial string City { get; set; } = "";
    [ObservableProperty] public partial string Pin { get; set; } = "";
    /// <summary>
    /// The first two characters of the company's GSTIN choose the starting state, so a GSTIN
    /// beginning "19" selects West Bengal. A shorter GSTIN or an unlisted code leaves it null,
    /// which Save reports as "State is required".
    /// </summary>
    [ObservableProperty] public partial StateOption? State { get; set; } =
        shell.Books.Company.Gstin.Length >= 2 ? States.FirstOrDefault(s => s.Code == shell.Books.Company.Gstin[..2]) : null;
    [ObservableProperty] public partial string Notes { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GstRequired))] public partial string GstType { get; set; } = "Regular";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateFromGstin))] public partial string Gstin { get; set; } = "";
    [ObservableProperty] public partial string Pan { get; set; } = "";
    [ObservableProperty] public partial string Dl20 { get; set; } = "";
    [ObservableProperty] public partial string Dl21 { get; set; } = "";
    [ObservableProperty] public partial DateTime? DlExpiry { get; set; }
    [ObservableProperty] public partial string Fssai { get; set; } = "";

    [ObservableProperty] public partial string OpenBal { get; set; } = "";
    [ObservableProperty] public partial string BalType { get; set; } = "Cr";
    [ObservableProperty] public partial string CreditDays { get; set; } = "";
    [ObservableProperty] public partial string CreditLimit { get; set; } = "";
    [ObservableProperty] public partial string BankName { get; set; } = "";
    [ObservableProperty] public partial string AccNo { get; set; } = "";
    [ObservableProperty] public partial string Ifsc { get; set; } = "";
    [ObservableProperty] public partial string Upi { get; set; } = "";

    /// <summary>
    /// Errors and Bad are always replaced with new instances rather than changed in place, so that
    /// their setters raise change notifications.
    /// </summary>
    [ObservableProperty] public partial List<string> Errors { get; set; } = [];
    [ObservableProperty] public partial HashSet<string> Bad { get; set; } = [];

    public StateOption[] StateOptions => States;
    public string[] GstTypes => ["Regular", "Composition", "Unregistered"];
    public string[] BalanceTypes => ["Cr", "Dr"];
    public bool GstRequired => GstType != "Unregistered";
    /// <summary>
    /// Used only for display. It gives an empty string for fewer than two characters or an unlisted
    /// code.
    /// </summary>
    public string? StateFromGstin => Gstin.Length < 2 ? "" : States.FirstOrDefault(s => s.Code == Gstin[..2])?.Name ?? "";
    public bool HasErrors => Errors.Count > 0;
    /// <summary>
    /// The view reads field flags through this indexer. Raising "Item[]" makes every indexer
    /// binding read again.
    /// </summary>
    public bool this[string field] => Bad.Contains(field);

    /// <summary>Editing a flagged field clears its error mark.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Keys in Bad must equal property names for this to match. A GSTIN and state mismatch is
        // filed under "State", so editing Gstin does not clear it, but changing State does.
        if (e.PropertyName is { } n && Bad.Contains(n))
        {
            // A new set is built instead of calling Remove so the Bad setter fires.
            var bad = new HashSet<string>();
            foreach (var b in Bad.Where(b => b != n)) bad.Add(b);
            Bad = bad;
            base.OnPropertyChanged("Item[]");
        }
    }

    public override void Submit() => Save();

    /// <summary>GSTIN typing assist — uppercase without spaces, state + PAN filled in as the dealer types.</summary>
    partial void OnGstinChanged(string value)
    {
        var u = value.ToUpperInvariant().Replace(" ", "");
        // Setting Gstin here re-enters this method with the cleaned value. The return stops the
        // state and PAN steps from running twice. For example, "19 aabcm" becomes "19AABCM".
        if (u != value) { Gstin = u; return; }    // re-raises with the cleaned value
        // An unlisted code leaves the current State unchanged.
        if (u.Length >= 2 && States.FirstOrDefault(s => s.Code == u[..2]) is { } st) State = st;
        // Characters 3–12 of a GSTIN are taken as the PAN, so 19AABCM1234F1Z2 gives AABCM1234F.
        // This overwrites any PAN already typed.
        if (u.Length >= 12) Pan = u.Substring(2, 10);
    }

    /// <summary>
    /// HasErrors is computed from Errors, so it needs its own notification.
    /// </summary>
    partial void OnErrorsChanged(List<string> value) => base.OnPropertyChanged(nameof(HasErrors));

    [RelayCommand]
    private void Save()
    {
        var bad = new HashSet<string>();
        var errs = new List<string>();
        // A field can collect several messages but appears once in the set.
        var fail = (string field, string text) => { bad.Add(field); errs.Add(text); };
        void Req(string field, string value, string label)
        {
            if (value.Trim().Length == 0) fail(field, $"{label} is required");
        }

        Req("Name",    Name,    "Supplier / firm name");
        Req("Mobile",  Mobile,  "Mobile number");
        Req("Addr1",   Addr1,   "Address");
        Req("City",    City,    "City");
        if (State == null) fail("State", "State is required");
        Req("Dl20",    Dl20,    "Drug License No. (20B)");

        // Only the last ten digits are checked, so a country prefix passes. For example, "+91
        // 98765 43210" has the digits 919876543210, whose last ten, 9876543210, match. Fewer than
        // ten digits fail.
        var digits = new string(Mobile.Where(char.IsAsciiDigit).ToArray());
        if (Mobile.Trim().Length > 0 && !Regex.IsMatch(digits.Length >= 10 ? digits[^10..] : digits, @"^[6-9]\d{9}$"))
            fail("Mobile", "Mobile must be a valid 10-digit number");
        // Pin and Email are matched untrimmed, so surrounding spaces fail the pattern.
        if (Pin   .Length > 0 && !Regex.IsMatch(Pin,    @"^\d{6}$"))      fail("Pin",   "PIN code must be 6 digits");
        if (Email .Length > 0 && !Regex.IsMatch(Email,  @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) fail("Email", "Email looks incorrect");

        // Gstin is already uppercase because of OnGstinChanged. A valid GSTIN whose first two
        // characters differ from the chosen state flags State, not Gstin.
        if (GstRequired)
        {
            if (Gstin.Length == 0)
                fail("Gstin", $"GSTIN is required for {GstType} dealers");
            else if (!Regex.IsMatch(Gstin, @"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$"))
                fail("Gstin", "GSTIN format is invalid (15 characters, e.g. 19AABCM1234F1Z2)");
            else if (State is not null && Gstin[..2] != State.Code)
                fail("State", $"State does not match GSTIN state code {Gstin[..2]}");
        }
        // PAN and IFSC are uppercased before matching, so lowercase input is accepted.
        if (Pan.Length > 0 && !Regex.IsMatch(Pan.ToUpperInvariant(), @"^[A-Z]{5}\d{4}[A-Z]$")) fail("Pan", "PAN format is invalid");
        if (Ifsc.Length > 0 && !Regex.IsMatch(Ifsc.ToUpperInvariant(), @"^[A-Z]{4}0[A-Z0-9]{6}$")) fail("Ifsc", "IFSC format is invalid");
        // An expiry date of today or earlier fails.
        if (DlExpiry is { } exp && DateOnly.FromDateTime(exp) <= Dates.Today)
            fail("DlExpiry", "Drug license has expired — purchases from this supplier are not allowed");

        // Names are compared trimmed and case-insensitively against existing suppliers.
        if (Books.Suppliers.FirstOrDefault(s => string.Equals(s.Name.Trim(), Name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } same)
            fail("Name", $"A supplier named \"{same.Name}\" already exists");
        // Duplicate GSTINs use exact comparison, and this runs even for Unregistered dealers who
        // enter one.
        if (Gstin.Length > 0 && Books.Suppliers.FirstOrDefault(s => s.Gstin == Gstin) is { } dup)
            fail("Gstin", $"GSTIN already used by {dup.Name}");

        if (errs.Count > 0)
        {
            Bad = bad;
            // Every failing field is flagged, but only the first eight messages are kept.
            Errors = errs.Take(8).ToList();
            OnPropertyChanged("Item[]");
            return;
        }
        // Create is started without awaiting, so Save returns before the save finishes.
        _ = Create();
    }

    private async Task Create()
    {
        // The [^10..] slice and State! rely on Save having passed. A non-empty mobile that passed
        // its check has at least ten digits, and a null State always fails, so both hold here.
        var p = new Party
        {
            Id = Catalog.NewId("S"), Type = "supplier", Name = Name.Trim(), Alias = Alias.Trim(), Contact = Contact.Trim(),
            Mobile = new string(Mobile.Where(char.IsAsciiDigit).ToArray())[^10..], AltPhone = AltPhone.Trim(), Email = Email.Trim(),
            Address = Addr1.Trim(), Address2 = Addr2.Trim(), City = City.Trim(), Pin = Pin.Trim(),
            State = State!.Name,
            StateCode = State.Code, GstType = GstType, Gstin = Gstin.Trim(), Pan = Pan.Trim().ToUpperInvariant(),
            Dl20 = Dl20.Trim().ToUpperInvariant(), Dl21 = Dl21.Trim().ToUpperInvariant(), DlExpiry = DlExpiry is { } x ? Dates.Iso(DateOnly.FromDateTime(x)) : "",
            Fssai = Fssai.Trim(), Opening = Money.Num(OpenBal), OpeningType = BalType,
            CreditDays = (int)Money.Num(CreditDays), CreditLimit = Money.Num(CreditLimit),
            BankName = BankName.Trim(), AccountNo = AccNo.Trim(), Ifsc = Ifsc.Trim().ToUpperInvariant(), Upi = Upi.Trim(),
            Notes = Notes.Trim(), CreatedAt = Dates.Now
        };

        // A null result means the save did not go through. The modal stays open and the callback
        // is not called.
        if (await Shell.SaveAsync(new Change("Supplier").Upsert("parties", p, p.Id), $"Supplier \"{p.Name}\" created and selected") == null) return;
        Close();
        // The caller gets the party as held by Books after the save, falling back to the object
        // built here.
        _created(Books.Parties.GetValueOrDefault(p.Id) ?? p);
    }

    /// <summary>Indian state/UT codes for GSTIN.</summary>
    public static readonly StateOption[] States =
        [
            new("01", "Jammu & Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"), new("04", "Chandigarh"), new("05", "Uttarakhand"),
            new("06", "Haryana"), new("07", "Delhi"), new("08", "Rajasthan"), new("09", "Uttar Pradesh"), new("10", "Bihar"),
            new("11", "Sikkim"), new("12", "Arunachal Pradesh"), new("13", "Nagaland"), new("14", "Manipur"), new("15", "Mizoram"), new("16", "Tripura"),
            new("17", "Meghalaya"), new("18", "Assam"), new("19", "West Bengal"), new("20", "Jharkhand"), new("21", "Odisha"), new("22", "Chhattisgarh"),
            new("23", "Madhya Pradesh"), new("24", "Gujarat"), new("26", "Dadra & Nagar Haveli and Daman & Diu"), new("27", "Maharashtra"),
            new("29", "Karnataka"), new("30", "Goa"), new("31", "Lakshadweep"), new("32", "Kerala"), new("33", "Tamil Nadu"), new("34", "Puducherry"),
            new("35", "Andaman & Nicobar Islands"), new("36", "Telangana"), new("37", "Andhra Pradesh"), new("38", "Ladakh"),
        ];
}
