/*
 * Lists the backup copies held on the server and lets the user take a copy, restore one, or save
 * the whole books to a file. Load fills Copies and the Last line, and it runs again after each
 * backup or restore so both stay current. Busy is set for the length of each server call and
 * cleared in finally, even when the call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CymeNia.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace CymeNia.UI.Pages;

/// <summary>
/// Backups. Restore takes a copy of the books as they are first, so the restore
/// itself can be undone.
/// </summary>
public sealed partial class BackupVm : PageVm
{
    /// <summary>
    /// Load starts without being awaited, so the page shows the placeholder Last text until the
    /// list arrives.
    /// </summary>
    public BackupVm(Shell shell) : base(shell) => _ = Load();

    [ObservableProperty] private List<CopyInfo> _copies = [];
    [ObservableProperty] private CopyInfo? _chosen;
    [ObservableProperty] private string _last = "Reading the copies on the server...";
    [ObservableProperty] private bool _busy;

    private async Task Load()
    {
        try
        {
            Copies = await Shell.Cloud.Client.CopiesAsync();
            var first = Copies.FirstOrDefault();
            // The line is built from the first copy in the list, and an empty list gives the
            // no-copy text; an ApiException puts its message in Last instead.
            Last = first == null
                ? "No copy yet - the first daily copy is taken tonight."
                : $"Last backed up {first.TakenAt.ToLocalTime():d MMM yyyy} at {first.TakenAt.ToLocalTime():h:mm tt} · {first.Rows:#,##0} records";
        }
        catch (ApiException e) { Last = e.Message; }
    }

    [RelayCommand]
    private async Task BackupNow()
    {
        Busy = true;
        try
        {
            var copy = await Shell.Cloud.Client.TakeCopyAsync();
            Shell.Notify($"Backup taken · {copy.Rows:#,##0} records");
            await Load();
        }
        catch (ApiException e) { Shell.ShowMessage("Backup not taken", e.Message); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task Restore()
    {
        if (Chosen == null) { Shell.Notify("Choose a copy from the list first."); return; }
        // The time is read before any await, so the later notice names the copy that was restored.
        var when = Chosen.TakenAt.ToLocalTime();
        if (System.Windows.MessageBox.Show(
                $"Put the copy of {when:d MMM yyyy, h:mm tt} back over the books?\n\nEvery bill, purchase and change made on any counter after that is rolled back. A copy of the books as they are now is taken first, so this can be undone.",
                "Restore from backup",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;

        Busy = true;
        try
        {
            await Shell.Cloud.Client.RestoreAsync(Chosen.Id);
            // After the server restores the copy, the local books are reloaded from the cloud
            // before the notice and the list refresh.
            await Shell.Cloud.LoadAsync();
            Shell.Notify($"Books restored to {when:d MMM, h:mm tt}");
            await Load();
        }
        catch (ApiException e) { Shell.ShowMessage("Not restored", e.Message); }
        finally { Busy = false; }
    }

    /// <summary>The whole books as one file, to keep off site.</summary>
    [RelayCommand]
    private async Task Download()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"cymenia-books-{DateTime.Now:yyyy-MM-dd}.valvidor",
            Filter = "Valvidor books|*.valvidor"
        };
        // ShowDialog returns a nullable bool, so both cancel and null end here before anything is
        // fetched.
        if (dialog.ShowDialog() != true) return;

        Busy = true;
        try
        {
            var zip = await Shell.Cloud.Client.BooksFileAsync();
            await File.WriteAllBytesAsync(dialog.FileName, zip);
            Shell.Notify("Books file saved — keep it on a pen drive or your Drive");
        }
        catch (ApiException e) { Shell.ShowMessage("Not downloaded", e.Message); }
        finally { Busy = false; }
    }
}
