using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Domain;
using CymeNia.UI.Pages;

namespace CymeNia.UI.Modals;

/// <summary>Add a person to the staff list. Two steps: their details - who signs in with this email and password on the counter and the phone - and then the code we mailed them, which proves they own the address.</summary>
public sealed partial class StaffFormVm : ModalVm
{
    /// <summary>Name, email, password and role, put on the counter's list after the code is proved.</summary>
    public StaffFormVm(Shell shell, StaffLogin? waiting = null) : base(shell)
    {
        // With nothing waiting, the form opens on the details step with every field empty.
        if (waiting is null) return;

        // Back from a closed code box: still waiting for their code.
        _made = waiting;
        // The password is not carried back; Confirm and Resend need only the login's Id, Name and
        // Email.
        Name = waiting.Name; Email = waiting.Email; AskingCode = true;
    }

    StaffLogin? _made;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string password = "";
    /// <summary>
    /// Default role is the third givable entry, so Staff.Givable needs at least three entries.
    /// </summary>
    [ObservableProperty] private string role = Roles[2].Label;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NotBusy))] private bool busy;

    /// <summary>Second step: the 6-digit code we mailed them, proving they own the email address.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title)), NotifyPropertyChangedFor(nameof(Lede)), NotifyPropertyChangedFor(nameof(AskingDetails))] private bool askingCode;
    [ObservableProperty] private string code = "";
    [ObservableProperty] private string error = "";

    /// <summary>The wording for each role the form can give.</summary>
    public string[] RoleLabels => Roles.Select(r => r.Label).ToArray();
    public static readonly (string Role, string Label)[] Roles = Staff.Givable;
    public bool NotBusy => !Busy;
    public bool AskingDetails => !AskingCode;
    public string Title => AskingCode ? "Confirm " + Email : "Add Staff Member";
    public string Lede => AskingCode
        ? "We emailed a 6-digit code to " + Email + ". Type it here - the login works once it is confirmed."
        : "They sign in on this counter and on the phone with this email and password. We email them a code to confirm the address.";

    /// <summary>
    /// Enter submits only the step on screen, never both.
    /// </summary>
    public override void Submit() { if (AskingCode) Confirm(); else Save(); }

    [RelayCommand]
    async Task Save()
    {
        Error = "";
        if (Name.Trim().Length == 0) { Error = "Type the name."; return; }
        // A loose check: any text of five or more characters with an '@' passes; the server has
        // the final say.
        if (!Email.Contains('@') || Email.Trim().Length < 5) { Error = "Type their email address - it is their login."; return; }

        // Only the length is checked here; the capital, small letter and digit rules are left to
        // the server, whose ApiException message is shown.
        if (Password.Length < 8) { Error = "The password is at least 8 characters, with a capital letter, a small letter and a digit."; return; }

        Busy = true;
        try
        {
            // This only mails them a code; it counts for nothing until Confirm is pressed.
            _made = await Shell.Cloud.Client.InviteStaffAsync(Name.Trim(), Email.Trim(), Password,
                Roles.First(r => r.Label == Role).Role);
            // Set only after the invite succeeds, so a failed call stays on the details step.
            AskingCode = true;
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    async Task Confirm()
    {
        Error = "";
        // Without an invite there is nothing to confirm, so it returns without a message.
        if (_made is null) return;
        if (Code.Trim().Length != 6) { Error = "Type the 6-digit code from the email."; return; }
        Busy = true;
        try
        {
            await Shell.Cloud.Client.ConfirmStaffAsync(_made.Id, Code.Trim());
            // Close already refreshes the staff page, so the list is refreshed twice here.
            Close();
            Shell.Notify(_made.Name + " can sign in now with " + _made.Email);
            if (Shell.Page is StaffVm page) page.Refresh();
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    async Task Resend()
    {
        if (_made is null) return;
        try
        {
            await Shell.Cloud.Client.ResendStaffCodeAsync(_made.Id);
            // The old error is cleared only once the new code is sent.
            Error = "";
            Shell.Notify("A new code is on its way to " + _made.Email);
        }
        catch (ApiException e) { Error = e.Message; }
    }

    public override void Close()
    {
        base.Close();
        // Refreshes on every close, including cancel, so an invite still waiting shows in the
        // list.
        if (Shell.Page is StaffVm page) page.Refresh();
    }
}
