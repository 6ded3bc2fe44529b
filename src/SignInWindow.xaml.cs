using System.Windows;
using CymeNia.Api;

namespace CymeNia;

/// <summary>
/// Email and password, checked by our server; a forgotten password is reset with a code sent by
/// email. On success the session goes back to App through <see cref="Session"/>.
/// </summary>
public partial class SignInWindow : Window
{
    public SignInWindow()
    {
        InitializeComponent();
        Email.Focus();
    }

    /// <summary>The signed-in session, set only when sign-in succeeded.</summary>
    public Session? Session { get; private set; }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        Message.Text = "";
        SignInButton.IsEnabled = false;
        var result = await Account.SignInAsync(Email.Text, Password.Password);
        SignInButton.IsEnabled = true;
        if (result.Ok && result.Session is not null)
        {
            Session = result.Session;
            DialogResult = true;
            return;
        }
        // A refusal that carries the plan says where the plan stands too.
        Message.Text = result.Message + (result.Entitlement is { } plan ? "\n" + plan.Summary : "");
    }

    private void OnForgot(object sender, RoutedEventArgs e) => ShowReset(true);

    private void OnBack(object sender, RoutedEventArgs e) => ShowReset(false);

    private void ShowReset(bool reset)
    {
        Message.Text = "";
        SignInPanel.Visibility = reset ? Visibility.Collapsed : Visibility.Visible;
        ResetPanel.Visibility = reset ? Visibility.Visible : Visibility.Collapsed;
        Lede.Text = reset ? "We email a code to this address; type it here with the new password."
            : "Sign in with the email and password of your pharmacy plan.";
    }

    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        if (Email.Text.Trim().Length == 0) { Message.Text = "Type the email of the account."; return; }
        SendButton.IsEnabled = false;
        var refused = await Account.SendResetCodeAsync(Email.Text);
        SendButton.IsEnabled = true;
        Message.Text = refused ?? "The code is on its way to " + Email.Text.Trim() + ".";
    }

    private async void OnReset(object sender, RoutedEventArgs e)
    {
        ResetButton.IsEnabled = false;
        var refused = await Account.ResetPasswordAsync(Email.Text, Code.Text, NewPassword.Password);
        ResetButton.IsEnabled = true;
        if (refused is not null) { Message.Text = refused; return; }
        ShowReset(false);
        Message.Text = "The password is changed. Sign in with the new one.";
    }
}
