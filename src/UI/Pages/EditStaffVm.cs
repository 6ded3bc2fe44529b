/*
 * Backs the form for changing one staff login's name and role. The constructor copies the login's
 * name and turns its role key into a display label. Save checks the name, sends the trimmed name
 * and the matching role key to the cloud client, then goes back to the staff page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CymeNia.Api;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>Change a staff member's name and role.</summary>
public sealed partial class EditStaffVm : PageVm
{
    private readonly StaffLogin _login;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Initials))]
    public partial string Name { get; set; } = "";

    [ObservableProperty] public partial string Role { get; set; } = "";
    [ObservableProperty] public partial string Error { get; set; } = "";

    /// <summary>Not writable here.</summary>
    public string Email => _login.Email;

    /// <summary>The initials shown in the avatar.</summary>
    public string Initials => Staff.Initials(Name);

    public string[] RoleLabels => [.. StaffFormVm.Roles.Select(r => r.Label)];

    public EditStaffVm(Shell shell, StaffLogin? login) : base(shell)
    {
        // With no login given, an empty placeholder with a cashier role is used so the form still
        // opens.
        _login = login ?? new StaffLogin(Guid.Empty, "", "", "cashier", "", false, null);
        Name = _login.Name;
        // A role key with no match in Roles falls back to the label of the third entry.
        Role = StaffFormVm.Roles.FirstOrDefault(r => r.Role == _login.Role).Label
            ?? StaffFormVm.Roles[2].Label;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Name.Trim().Length == 0)
        {
            Error = "Type the name.";
            return;
        }

        try
        {
            // The chosen label is turned back into its role key before sending.
            await Shell.Cloud.Client.UpdateStaffAsync(_login.Id, Name.Trim(), StaffFormVm.Roles.First(r => r.Label == Role).Role);
        }
        catch (ApiException exception)
        {
            // On a failed call the message stays on the form and no navigation happens.
            Error = exception.Message;
            return;
        }

        Shell.Notify("Staff details updated. A new role takes hold the next time they sign in.");
        Shell.Go("staff");
    }
}
