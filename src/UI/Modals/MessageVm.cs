namespace CymeNia.UI.Modals;

public sealed class MessageVm(Shell shell, string title, string text, ModalVm? under = null) : ModalVm(shell)
{
    ModalVm? _under = under;

    public string Title { get; } = title;
    public string Text { get; } = text;

    public override void Close()
    {
        // Closes itself before reshowing the dialog beneath, so that one ends up on top.
        shell.CloseModal(this);
        // Put back the dialog that was open beneath this message, if there was one.
        if (_under != null) shell.ShowModal(_under);
    }

    public override void Submit() => Close();
}
