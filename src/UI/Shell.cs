using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CymeNia.UI.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI;

/// <summary>
/// The whole running program once someone is signed in: the shop's cloud books, who is at this
/// counter, which page is showing, and the things that belong to every page - whether a row has
/// to be saved, the small green "saved" box, and the box that asks "are you sure?".
/// </summary>
public sealed partial class Shell : ObservableObject
{
    public Shell(Session session, Cloud cloud)
    {
        Session = session;
        Cloud = cloud;
        // The cloud can raise Changed from a background thread; the handler is posted onto the UI
        // dispatcher because bound properties must change there. With no running Application it is
        // quietly skipped.
        cloud.Changed += () => Application.Current?.Dispatcher.BeginInvoke(OnBooksChanged);
        _refresh.Tick += async (_, _) =>
        {
            // A refresh is skipped while loading or offline so it cannot race the load in
            // StartAsync.
            if (State == ShellState.Ready) await Cloud.RefreshAsync();
        };
        _verify.Tick += async (_, _) => await VerifyAsync();
        // The undo is dropped together with the text, so once the box fades the change can no
        // longer be taken back.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast = ""; ToastUndo = null; };
        SidebarCollapsed = Local.Current.SidebarCollapsed;
        DarkMode = Local.Current.DarkMode;
    }

    public Session Session { get; private set; }
    public Cloud Cloud { get; }
    public ShopBooks Books => Cloud.Books;

    /// <summary>Raised once the shop is signed out, so the window can go back to the login.</summary>
    public Action? SignedOut { get; set; }

    // Every so often the books are pulled from the cloud to pick up anything another counter sold.
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(15) };

    // The plan is checked again every two hours while the shop stays open.
    private readonly DispatcherTimer _verify = new() { Interval = TimeSpan.FromHours(2) };

    [NotifyPropertyChangedFor(nameof(NotReady), nameof(IsOfflineState))]
    [ObservableProperty] private ShellState state = ShellState.Loading;
    [ObservableProperty] private string loadingText = "Opening your books...";

    public bool NotReady => State != ShellState.Ready;
    public bool IsOfflineState => State == ShellState.Offline;

    [NotifyPropertyChangedFor(nameof(RoleLabel), nameof(UserName), nameof(UserInitials),
        nameof(IsFull), nameof(CanStock), nameof(LoggedIn), nameof(IsOwner))]
    [ObservableProperty] private User? user;
    [ObservableProperty] private PageVm? page;
    [ObservableProperty] private string pageKey = "";

    [ObservableProperty] private bool sidebarCollapsed;

    /// <summary>The sidebar remembers whether it was folded away.</summary>
    partial void OnSidebarCollapsedChanged(bool value)
    {
        Local.Current.SidebarCollapsed = value;
        Local.Current.Save();
    }

    /// <summary>The shop's name from its books, or the name it signed in with until the books carry one.</summary>
    public string ShopName => Books.Company.Name.Length > 0 ? Books.Company.Name : Session.ShopName;
    public string ShopInitials => Staff.Initials(ShopName);
    public string ShopGstin => Books.Company.Gstin.Length > 0
        ? "GSTIN " + Books.Company.Gstin : "GSTIN not set";

    /// <summary>The sidebar says whether the books can still reach the server.</summary>
    public bool Online => Cloud.Online;
    public string ConnectionLabel => Cloud.Online ? "Online" : "Offline";
    [RelayCommand]
    private async Task CheckConnection()
    {
        await Cloud.RefreshAsync();
        Notify(Cloud.Online ? "Connected to the server."
            : ApiException.NoInternet);
    }

    /// <summary>The numbers on the shop's warning box.</summary>
    public int ExpiringCount => Reports.ExpiringWithin(Books, Books.Settings.Alerts.ExpiryDays, Dates.Today).Count;
    public int LowCount => Reports.LowStock(Books).Count;
    public int TodayBills => Books.Invoices.Values.Count(i => i.Date == Dates.Iso(Dates.Today));
    public bool HasAlerts => ExpiringCount + LowCount > 0;

    // ========================================================================= the shop and the window
    private void OnBooksChanged()
    {
        foreach (var prop in new[] { nameof(ShopName), nameof(ShopInitials), nameof(ShopGstin),
            nameof(Online), nameof(ConnectionLabel),
            nameof(ExpiringCount), nameof(LowCount), nameof(TodayBills), nameof(HasAlerts), nameof(PlanLine) })
            OnPropertyChanged(prop);
        Page?.Refresh();
    }

    /// <summary>
    /// A green box at the bottom right for things that need no decision. Something that can be
    /// taken back carries an undo action with it.
    /// </summary>
    [ObservableProperty] private string toast = "";
    [NotifyPropertyChangedFor(nameof(ToastHasUndo))]
    [ObservableProperty] private Action? toastUndo;
    /// <summary>Whether the box shows an Undo button.</summary>
    public bool ToastHasUndo => ToastUndo != null;

    public void Notify(string message, Action? undo = null)
    {
        Toast = message;
        ToastUndo = undo;
        // Something that can be undone has to still be there when the person has seen it.
        _toastTimer.Stop();
        // Undoable notices stay 6 seconds, others 3.2; stopping first restarts the count for every
        // new notice.
        _toastTimer.Interval = TimeSpan.FromSeconds(undo == null ? 3.2 : 6);
        _toastTimer.Start();
    }
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };

    [RelayCommand]
    private void Undo()
    {
        // The action is taken and cleared before it runs, so a notice the undo itself raises is
        // not wiped by the clearing.
        var undo = ToastUndo;
        Toast = "";
        ToastUndo = null;
        undo?.Invoke();
    }

    /// <summary>The shop's plan as it was last checked, and whether it still allows billing.</summary>
    public string PlanLine => Account.Current.Summary;
    public bool CanWrite => Account.Current.CanBill;

    private async Task VerifyAsync()
    {
        // A session renewed elsewhere on disk replaces the one held here before the plan is
        // checked; a null read keeps the old session.
        var renewed = Session.Read();
        if (renewed != null) Session = renewed;

        if (!await Account.VerifyAsync(Session))
            Notify("This computer was signed out of the plan. Sign in again to carry on billing.");
        OnPropertyChanged(nameof(PlanLine));
        OnPropertyChanged(nameof(CanWrite));
    }

    /// <summary>
    /// Loads the shop's books from the cloud, registers this computer with its branch and signs
    /// the counter in. Until then the loading screen shows.
    /// </summary>
    public async Task StartAsync()
    {
        State = ShellState.Loading;
        LoadingText = "Opening your books...";
        try
        {
            // Progress<T> posts reports back to the thread that created it, here the UI thread, so
            // LoadingText can be set directly.
            var progress = new Progress<string>(s => LoadingText = "Opening your books - " + s);
            await Cloud.LoadAsync(progress);

            // A refused registration changes nothing: the shop opens on what it already has.
            try { await Cloud.Client.RegisterAsync(Cloud.InstallId, Session.BranchId is { Length: > 0 } b ? b : ShopBooks.DefaultStore); }
            catch (ApiException) { }

            // An empty or missing branch id counts as "MAIN", the same value registration used
            // just above.
            Books.Store = Session.BranchId is { Length: > 0 } branch ? branch : ShopBooks.DefaultStore;

            State = ShellState.Ready;
            _refresh.Start();
            _verify.Start();
            // The first plan check is not awaited so the counter is signed in without waiting on
            // it; the timer repeats it every two hours.
            _ = VerifyAsync();
            SignIn(Person());
        }
        catch (ApiException e) when (e.Refused)
        {
            // A refused load, unlike a network failure, cannot be retried, so the shop is signed
            // out rather than shown the offline screen.
            MessageBox.Show(e.Message, "SolleTro", MessageBoxButton.OK, MessageBoxImage.Warning);
            SignOutOfAccount();
        }
        catch (ApiException e)
        {
            // Other API failures show their message on the loading screen, and Retry runs
            // StartAsync again from the top.
            LoadingText = e.Message;
            State = ShellState.Offline;
        }
    }

    [RelayCommand]
    private async Task Retry() => await StartAsync();

    /// <summary>Whoever is at this counter, and what that login's role may do.</summary>
    public bool LoggedIn => User != null;
    public string UserName => User?.Name ?? "";
    public string UserInitials => Staff.Initials(UserName);
    public string RoleLabel => User != null ? Staff.RoleName(User.Role) : "";
    public bool IsFull => User != null && Staff.FullAccess(User.Role);
    /// <summary>Staff logins and backups are the owner's alone.</summary>
    public bool IsOwner => User?.Role == "owner";
    public bool CanStock => User != null && Staff.CanStock(User.Role);

    /// <summary>
    /// The name the cloud signed in for this counter: the member's own name, else the owner's
    /// name from the books when the owner signed in, else the login email.
    /// </summary>
    public User Person() => new()
    {
        Id = "account:" + Session.Email.Trim().ToLowerInvariant(),
        Name = Session.MemberName.Length > 0 ? Session.MemberName
            : Session.IsOwner && Books.Company.OwnerName.Length > 0 ? Books.Company.OwnerName : Session.Email,
        Mobile = Session.IsOwner ? Books.Company.Mobile : "",
        Role = Session.PharmRole,
        Status = "Active"
    };

    /// <summary>The name is all the signed-in headers read, so changing the shop re-signs them.</summary>
    public void RefreshPerson()
    {
        // Before anyone is signed in there is nobody to re-sign, so RefreshPerson cannot sign a
        // counter in by itself.
        if (User != null) User = Person();
    }

    public void SignIn(User user)
    {
        User = user;
        // A shop that has not been set up yet opens on its setup, for a login that may do it.
        Go(!Books.Settings.Onboarded && IsFull ? "onboarding" : "billing");
    }

    [RelayCommand]
    private void Logout()
    {
        // Unsaved holds a description of the unfinished work, or null when there is none; it is
        // spliced into the question.
        if (Page?.Unsaved is { } unfinished && !Confirm($"You have {unfinished} that is not saved. Log out and lose it?"))
            return;
        SignOutOfAccount();
    }

    /// <summary>Leaves the open shop.</summary>
    public void SignOutOfAccount()
    {
        _refresh.Stop();
        _verify.Stop();
        // The timers stop first so no refresh or plan check runs against a session that has been
        // signed out.
        Account.SignOut(Session);
        SignedOut?.Invoke();
    }

    // ========================================================================== the sidebar / notifications
    [RelayCommand] private void ToggleSidebar() => SidebarCollapsed = !SidebarCollapsed;
    [RelayCommand] private void ToggleNotifications() => NotificationsOpen = !NotificationsOpen;

    /// <summary>The light/dark mode toggle in the sidebar.</summary>
    [ObservableProperty] private bool darkMode;
    [ObservableProperty] private bool notificationsOpen;

    /// <summary>Remembers the choice and switches the theme.</summary>
    partial void OnDarkModeChanged(bool value)
    {
        Local.Current.DarkMode = value;
        Local.Current.Save();
        ThemeSwitch.Apply(value);
    }

    /// <summary>Opens the screen an entry in the notifications list points to.</summary>
    [RelayCommand]
    private void NotifGo(string? key)
    {
        NotificationsOpen = false;
        // The low-stock notice opens the inventory with "low" as its argument; every other key
        // goes through Go without one.
        if (key == "low") Open("inventory", "low");
        else Go(key);
    }

    // ============================================================================ navigation
    /// <summary>The highlighted sidebar entry; deeper screens stay under the item that opened them.</summary>
    public string NavKey => PageKey switch
    {
        "receipt" => "billing",
        "supplier" => "purchase",
        "editItem" or "openingStock" or "bulkImport" => "itemMaster",
        "editStaff" => "staff",
        _ when PageKey.StartsWith("report", StringComparison.Ordinal) => "reports",
        var p when p is "drugLicense" or "gstSettings" or "alerts" or "backup" or "printer"
            or "language" or "help" => "more",
        _ => PageKey
    };

    /// <summary>Opens a screen by its key.</summary>
    [RelayCommand]
    public void Go(string key) => Open(key, null);

    /// <summary>Whether the login's role may open a screen.</summary>
    public bool Allowed(string key) => key switch
    {
        "dashboard" or "billing" or "receipt" or "allbills" or "language" or "more" or "help" => true,
        "inventory" or "addstock" or "purchase" or "supplier" or "editItem" or "itemMaster"
            or "bulkImport" or "openingStock" => CanStock,
        "editStaff" or "backup" or "staff" => IsOwner,
        "reports" or "reportExpiry" or "reportRegister" => CanStock,
        _ => IsFull
    };

    public void Open(string key, object? arg)
    {
        // Nothing opens before a counter is signed in, which covers the gap between StartAsync and
        // SignIn.
        if (User == null) return;
        if (!Allowed(key))
        {
            Notify("Your login (" + RoleLabel + ") cannot open that screen.");
            return;
        }
        // Re-opening the screen already showing keeps the half-done work on it instead of building
        // a fresh page over it; an argument still forces a new page.
        if (key == PageKey && arg == null && Page?.Unsaved != null)
            return;

        // The question is only asked when moving to a different screen; the same key with an
        // argument replaces the page without asking.
        if (Page?.Unsaved is { } unfinished && key != PageKey
            && !Confirm($"You have {unfinished} that is not saved. Leave it and open the other screen?"))
        {
            // The sidebar goes back to the screen that is still open.
            OnPropertyChanged(nameof(NavKey));
            return;
        }
        // The old page is told it is leaving before PageKey and Page change, so it still sees
        // itself as the open screen.
        Page?.Leave();
        NotificationsOpen = false;
        PageKey = key;
        // An unknown key falls through to the dashboard, but PageKey keeps the unknown key, so
        // NavKey highlights nothing that matches it.
        Page = key switch
        {
            "dashboard" => new DashboardVm(this),
            "billing" => new BillingVm(this),
            "receipt" => new ReceiptVm(this, arg as Invoice),
            "inventory" => new InventoryVm(this, arg as string),
            "addstock" => new PurchaseEntryVm(this, arg as Party),
            "purchase" => new PurchaseBookVm(this, arg as string),
            "supplier" => new SupplierVm(this, arg as Party),
            "allbills" => new SaleBookVm(this),
            "itemMaster" => new ItemMasterVm(this),
            "editItem" => new EditItemVm(this, arg),
            "openingStock" => new OpeningStockVm(this),
            "bulkImport" => new BulkImportVm(this),
            "staff" => new StaffVm(this),
            "editStaff" => new EditStaffVm(this, arg as StaffLogin),
            "reports" => new ReportsVm(this),
            "reportGST" => new GstReportVm(this),
            "reportStock" => new StockReportVm(this),
            "reportPurchase" => new PurchaseReportVm(this),
            "reportExpiry" => new ExpiryReportVm(this),
            "reportPL" => new ProfitLossVm(this),
            "reportRegister" => new RegisterVm(this),
            "more" => new SettingsVm(this),
            "drugLicense" => new ShopProfileVm(this),
            "onboarding" => new OnboardingVm(this),
            "alerts" => new AlertsVm(this),
            "gstSettings" => new GstSettingsVm(this),
            "printer" => new PrinterVm(this),
            "backup" => new BackupVm(this),
            "language" => new LanguageVm(this),
            "help" => new HelpVm(this),
            _ => new DashboardVm(this)
        };
        // NavKey is computed from PageKey and has no notification of its own, so the sidebar needs
        // this to move its highlight.
        OnPropertyChanged(nameof(NavKey));
    }

    // ============================================================== what every page goes through to save
    [ObservableProperty] private bool saving;

    /// <summary>
    /// The one place a page hands a change over to the cloud. Nothing is written while the plan
    /// does not allow billing, or while another save is still under way.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> SaveAsync(Change change, string? done = null)
    {
        if (!CanWrite)
        {
            ShowMessage("Billing is paused", Account.Current.Summary + ". You can still look at everything.");
            return null;
        }
        // A second save started while one is in flight is dropped and returns null, the same as a
        // refused save, so callers cannot tell the two apart.
        if (Saving) return null;
        Saving = true;
        try
        {
            var keys = await Cloud.SaveAsync(change);
            if (done != null) Notify(done);
            return keys;
        }
        catch (ApiException e)
        {
            // Saying "saved" with no internet is the mistake this whole design exists to stop.
            ShowMessage(e.Offline ? "No internet" : "Not saved", e.Message);
            return null;
        }
        finally
        {
            // Clearing the flag in finally means a failed save never leaves every page stuck
            // unable to save.
            Saving = false;
            // The save itself may have found the server unreachable, so the sidebar's connection
            // line is re-read whatever the outcome.
            OnPropertyChanged(nameof(Online));
            OnPropertyChanged(nameof(ConnectionLabel));
        }
    }

    // ============================================================================= message and confirm boxes
    [ObservableProperty] private object? modal;

    public void ShowModal(ModalVm modal) => Modal = modal;

    /// <summary>Closes the given box only if it is still the one showing.</summary>
    public void CloseModal(ModalVm modal)
    {
        // A box that already closed, or was replaced by another, is left alone when its own close
        // comes late.
        if (Modal == modal) Modal = null;
    }

    /// <summary>
    /// A message remembers the box it covered so that box can come back after it; a message never
    /// returns to another message.
    /// </summary>
    public void ShowMessage(string title, string text) => Modal =
        new MessageVm(this, title, text, Modal is ModalVm back and not MessageVm ? back : null);

    /// <summary>Asks a yes-or-no question and says whether the answer was yes.</summary>
    public Func<string, bool> Confirm { get; set; } = message =>
        MessageBox.Show(message, "SolleTro", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;
}
