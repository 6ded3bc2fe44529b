using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace CymeNia.UI.Pages;

/// <summary>Contact &amp; Help. The support phone/WhatsApp numbers are not published yet, so those
/// buttons say so and point to email instead of opening a broken tel:/wa.me link.</summary>
public sealed partial class HelpVm : PageVm
{
    public HelpVm(Shell shell) : base(shell) { }

    /// <summary>Support mailbox. The phone/WhatsApp numbers are still not published, which is why
    /// those buttons just say so.</summary>
    public const string Mail = "support@pharmacy-help.example";
    public const string Phone = "";

    [RelayCommand]
    private void Call()
    {
        // While no Phone is published, this points to the support mail instead.
        if (Phone.Length == 0) { Shell.Notify($"No support phone number is published yet — please email {Mail}."); return; }
        Clipboard.SetText(Phone);
        Shell.Notify($"{Phone} copied — call us from your phone");
    }

    [RelayCommand]
    private void WhatsApp()
    {
        if (Phone.Length == 0) { Shell.Notify($"No support WhatsApp number is published yet — please email {Mail}."); return; }
        // wa.me takes digits only, so "+1 (555) 010" becomes "1555010".
        Open("https://wa.me/" + new string(Phone.Where(char.IsAsciiDigit).ToArray()));
    }

    [RelayCommand]
    private void Email() => Open($"mailto:{Mail}?subject={Uri.EscapeDataString("SolleTro - " + Shell.ShopName)}");

    private void Open(string url)
    {
        // UseShellExecute must be true so the OS resolves mailto: and https: URLs through the
        // default handler; any failure to launch becomes a notice that names the URL.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { Shell.Notify("Could not open " + url); }
    }
}
