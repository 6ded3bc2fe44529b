/*
 * Starts the till: unless UnderTest is set, it first installs a handler that shows any unhandled
 * UI-thread exception in a message box and marks it handled. It then reuses a saved session or
 * asks for sign-in, and opens MainWindow over a Shell built from that session. Signing out closes
 * the window and loops back to sign-in instead of ending the app.
 */
using System;
using System.Windows;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.UI;

namespace CymeNia;

/// <summary>Sign in, then the shell.</summary>
public partial class App : Application
{
    internal static bool UnderTest { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (UnderTest) return;
        // A stray exception must never kill the till — interrupting the sale. Say so, keep going.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"Something went wrong on this screen:\n\n{args.Exception.Message}\n\n" +
                            "Nothing was saved that the server did not take. Please tell us what you were doing.",
                            "SolleTro", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        Begin();
    }

    private void Begin()
    {
        var session = Session.Read();
        if (session == null)
        {
            var login = new SignInWindow();
            // Cancelling sign-in, or a dialog that returns no session, ends the app.
            if (login.ShowDialog() != true || login.Session == null) { Shutdown(); return; }
            session = login.Session;
        }
        Open(session);
    }

    private void Open(Session session)
    {
        var books = new Cloud(new PharmClient(ApiConfig.PharmRoot, session.ShopKey, null), new ShopBooks(), Local.Current.InstallId);
        var shell = new Shell(session, books);

        var window = new MainWindow(shell);
        // Set before Close so the Closed handler below tells a sign-out apart from the user
        // closing the window.
        var leaving = false;
        shell.SignedOut = () => { leaving = true; window.Close(); Begin(); };   // change shop: back to the sign-in
        window.Closed += (_, _) => { if (!leaving) Shutdown(); };
        MainWindow = window;
        window.Show();
        shell.StartAsync();
    }
}
