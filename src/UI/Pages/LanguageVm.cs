/*
 * A language picker page: English always reports as on, and picking any other name only shows a
 * notice that the counter stays in English.
 */
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

public sealed partial class LanguageVm : PageVm
{
    public LanguageVm(Shell shell) : base(shell)
    {
    }

    /// <summary>The screens themselves are written in English today.</summary>
    public bool English => true;

    [RelayCommand]
    private void Pick(string language) => Shell.Notify(
        language == "English" ? "English is on." : $"{language} screens are being translated — the counter stays in English until they are ready.");
}
