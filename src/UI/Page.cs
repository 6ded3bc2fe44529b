using System.Windows;
using CymeNia.Api;
using CymeNia.Books;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI;

/// <summary>A page shown by the Shell. Refresh() re-reads Books.</summary>
public abstract class PageVm : ObservableObject
{
    /// <summary>
    /// The page keeps the shell so that Books always reflects the shell's current data.
    /// </summary>
    protected PageVm(Shell shell)
    {
        Shell = shell;
    }

    public Shell Shell { get; }

    public ShopBooks Books => Shell.Books;

    /// <summary>
    /// Does nothing by default. Pages override it to reload their data.
    /// </summary>
    public virtual void Refresh()
    {
    }

    /// Called when the page is left.
    public virtual void Leave()
    {
    }

    /// Non-null while the page holds unsaved input.
    public virtual string? Unsaved => null;
}

/// <summary>A dialog shown by the Shell.</summary>
public abstract partial class ModalVm : ObservableObject
{
    protected ModalVm(Shell shell)
    {
        Shell = shell;
    }

    public Shell Shell { get; }

    public ShopBooks Books => Shell.Books;

    /// <summary>
    /// The generated CloseCommand calls this method, so overrides also run when the close is
    /// triggered from the view.
    /// </summary>
    [RelayCommand]
    public virtual void Close()
    {
        // Removes this dialog from the shell.
        Shell.CloseModal(this);
    }

    public virtual void Submit()
    {
    }
}
