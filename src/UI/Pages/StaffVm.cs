/*
 * Loads every staff login from the cloud client into display rows and acts on them: inviting,
 * typing a pending code, editing, and switching a login off or back on. Loading starts in the
 * constructor and again on Refresh, and a successful switch reloads the list. Count depends on
 * both Loading and Rows, so LoadAsync raises its change by hand once loading ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CymeNia.Api;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>
/// Who can sign in, with invites, pending codes, and switching logins off and
/// back on.
/// </summary>
public sealed partial class StaffVm : PageVm
{
    [ObservableProperty] public partial List<StaffRow> Rows { get; set; } = [];
    [ObservableProperty] public partial string Error { get; set; } = "";
    [ObservableProperty] public partial bool Loading { get; set; } = true;

    /// <summary>"N people can sign in" once the list has loaded, and "Loading..."
    /// until then, so a pharmacy on a slow line does not see a count of zero that
    /// is not really zero.</summary>
    public string Count => Loading
        ? "Loading..."
        : $"{Rows.Count(r => r.Status == "Active")} " + (Rows.Count(r => r.Status == "Active") == 1 ? "person" : "people") + " can sign in";

    /// <summary>
    /// The first load is started without waiting for it, so the page shows "Loading..." meanwhile.
    /// </summary>
    public StaffVm(Shell shell) : base(shell) { _ = LoadAsync(); }

    public override void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            var all = await Shell.Cloud.Client.StaffAsync();

            // The owner first, who cannot be switched off, then everyone else,
            // by name.
            Rows = all
                .OrderBy(s => s.IsOwner ? 0 : 1)
                .ThenBy(s => s.Name)
                .Select(ToRow)
                .ToList();
            // A later successful load clears an error left by an earlier one.
            Error = "";
        }
        catch (ApiException exception)
        {
            Error = exception.Message;
        }
        finally
        {
            // Done in finally so a failed load still ends the loading state and shows a count from
            // the rows already held.
            Loading = false;
            OnPropertyChanged(nameof(Count));
        }
    }

    private static StaffRow ToRow(StaffLogin staff)
    {
        // For example "PendingOtp" becomes "Code not typed" in amber; any status other than the
        // first two reads "Switched off".
        var (status, color, background) = staff.Status switch
        {
            "Active" => ("Active", "#1F7A4D", "#E8F3EC"),
            "PendingOtp" => ("Code not typed", "#9A6B00", "#FFF4DB"),
            _ => ("Switched off", "#8A8578", "#F0EEE6"),
        };

        // The last four values mark the owner, a pending code, whether the login can be switched
        // off (non-owner and active) and whether it can be switched on (non-owner and "Disabled").
        // A status outside the three known ones offers neither switch. The owner's avatar colours
        // are reversed.
        return new StaffRow(
            staff,
            staff.Name,
            Staff.Initials(staff.Name),
            Staff.RoleLabel(staff.Role),
            staff.Email,
            status,
            color,
            background,
            staff.IsOwner ? "#0F6E63" : "#EAF3F1",
            staff.IsOwner ? "#FFFFFF" : "#0F6E63",
            staff.IsOwner,
            staff.Status == "PendingOtp",
            !staff.IsOwner && staff.Status == "Active",
            !staff.IsOwner && staff.Status == "Disabled");
    }

    [RelayCommand]
    private void Invite() => Shell.ShowModal(new StaffFormVm(Shell, null));

    /// <summary>
    /// The same form as an invite, but given the existing login so the pending code can be typed.
    /// </summary>
    [RelayCommand]
    private void EnterCode(StaffRow row) => Shell.ShowModal(new StaffFormVm(Shell, row.Login));

    [RelayCommand]
    private void Edit(StaffRow row)
    {
        // The owner's row opens the mobile number change instead of the edit page.
        if (row.IsOwner)
        {
            Shell.ShowModal(new ChangeMobileVm(Shell));
            return;
        }

        Shell.Open("editStaff", row.Login);
    }

    [RelayCommand]
    private async Task SwitchOff(StaffRow row)
    {
        // Only switching off asks first; switching on goes straight ahead.
        if (!Shell.Confirm($"Switch off {row.Name}'s login? They are signed out of every counter and phone at once."))
        {
            return;
        }

        await SetActive(row, false, $"{row.Name} can no longer sign in");
    }

    [RelayCommand]
    private async Task SwitchOn(StaffRow row) => await SetActive(row, true, $"{row.Name} can sign in again");

    private async Task SetActive(StaffRow row, bool active, string done)
    {
        try
        {
            // The list is reloaded only after the change succeeds; a failed call shows a message
            // and leaves the rows as they were.
            await Shell.Cloud.Client.SetStaffActiveAsync(row.Login.Id, active);
            Shell.Notify(done);
            await LoadAsync();
        }
        catch (ApiException exception)
        {
            Shell.ShowMessage("Could not change the login", exception.Message);
        }
    }
}
