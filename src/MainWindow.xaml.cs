/*
 * Builds the sidebar from the NavItems table, with one radio button per entry that calls Shell.Go
 * with the entry's key, and re-syncs the buttons' visibility, checked state and collapsed layout
 * whenever the Shell reports a relevant property change. Keys are caught in PreviewKeyDown before
 * any control sees them. While a modal is open, only Escape and ctrl+Enter act. Otherwise, once
 * logged in, ctrl+B toggles the sidebar, F1/F2/F3/F6 switch screens, and other keys go to the page
 * if it implements IShortcuts. After a page change, focus moves to the first TextBox on it that
 * Ui.GetFocusWhen accepts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CymeNia.UI;

namespace CymeNia;

/// <summary>Counter + sidebar shell. F1, F2, F3 and F6 open the main screens; other keys go to the current page.</summary>
public partial class MainWindow : Window
{
    private readonly Shell _shell;

    public MainWindow(Shell shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        BuildNav();
        shell.PropertyChanged += OnShellChanged;
        PreviewKeyDown += OnKeys;
        ThemeSwitch.Apply(shell.DarkMode);
    }

    private void BuildNav()
    {
        foreach (var item in NavItems)
        {
            TextBlock? section = null;
            if (item.Section != null)
            {
                section = new TextBlock { Text = item.Section, Style = (Style)FindResource("NavSection") };
                // Only a heading added while Nav is still empty, which is the first one, gets this
                // tighter top margin.
                if (Nav.Children.Count == 0) section.Margin = new Thickness(12, 4, 0, 6);
                Nav.Children.Add(section);
            }

            var content = new DockPanel { LastChildFill = true };
            var icon = new Icon { Data = (Geometry)FindResource(item.Icon), Size = 16 };
            // The icon takes its colour from the nearest enclosing RadioButton, so it follows
            // whatever foreground the Nav style gives that button.
            icon.SetBinding(Control.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadioButton), 1),
            });
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);

            if (item.Shortcut.Length > 0)
            {
                var badge = new Border { Style = (Style)FindResource("Key") };
                badge.Child = new TextBlock { Text = item.Shortcut };
                if (item.Badge == "orange") { badge.Background = (Brush)FindResource("Orange"); ((TextBlock)badge.Child).Foreground = Brushes.White; ((TextBlock)badge.Child).FontWeight = FontWeights.Bold; }
                if (item.Badge == "teal") { badge.Background = (Brush)FindResource("Teal"); ((TextBlock)badge.Child).Foreground = Brushes.White; ((TextBlock)badge.Child).FontWeight = FontWeights.Bold; }
                // The "hide" tag marks the children SyncNav collapses when the sidebar is narrow.
                // The icon has no tag, so it stays visible as the only content.
                badge.Tag = "hide";
                DockPanel.SetDock(badge, Dock.Right);
                content.Children.Add(badge);
            }

            content.Children.Add(new TextBlock { Text = item.Label, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "hide" });

            var nav = new RadioButton { Style = (Style)FindResource("Nav"), Content = content, ToolTip = item.Label, Tag = item.Key };
            var key = item.Key;
            nav.Click += (_, _) => _shell.Go(key);
            Nav.Children.Add(nav);
            // Section is non-null only for entries that open a group, so SyncNav shows or hides
            // each heading together with that group's first entry.
            _nav.Add((nav, item.Key, item.Show, section));
        }
        SyncNav();
    }

    /// <summary>
    /// One record per sidebar entry, in NavItems order, filled once by BuildNav and walked by
    /// SyncNav.
    /// </summary>
    private readonly List<(RadioButton Nav, string Key, Func<Shell, bool> Show, TextBlock? Section)> _nav = new();

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these Shell properties change what the sidebar shows. Other notifications skip the
        // full re-sync.
        if (e.PropertyName is "NavKey" or "User" or "SidebarCollapsed" or "PageKey") SyncNav();
        // A new screen fills the right pane. Keyboard focus belongs on the screen you just
        // opened, or Escape, Tab, and the typed shortcuts keep acting on the screen you left.
        if (e.PropertyName == nameof(Shell.Page)) Dispatcher.BeginInvoke(new Action(MoveFocusToPage), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void MoveFocusToPage()
    {
        // Find walks the live visual tree, so this runs at Loaded priority, after the new page's
        // controls exist.
        if (_shell.Page == null) return;
        Find<TextBox>(PageHost, t => Ui.GetFocusWhen(t))?.Focus();
    }

    private void SyncNav()
    {
        var collapsed = _shell.SidebarCollapsed;
        BrandText.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        BrandBar.Padding = collapsed ? new Thickness(17, 20, 17, 20) : new Thickness(20);
        ConnText.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        CheckLink.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        NavScroll.Padding = collapsed ? new Thickness(10, 6, 10, 16) : new Thickness(16, 6, 16, 16);
        foreach (var (nav, key, show, section) in _nav)
        {
            // With no User, every entry is hidden whatever its Show rule says.
            var visible = _shell.User != null && show(_shell);
            nav.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (section != null)
            {
                section.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // The heading is read back from NavItems because the collapsed branch below blanks
                // section.Text.
                var heading = NavItems.First(n => n.Key == key).Section!;
                if (collapsed)
                {
                    // When collapsed, the heading becomes a 1-pixel divider in the SideLine brush
                    // instead of text.
                    section.Text = "";
                    section.Height = 1;   // NaN restores the label
                    section.Background = (Brush)FindResource("SideLine");
                }
                else
                {
                    section.Text = heading;
                    section.Height = double.NaN;
                    section.Background = Brushes.Transparent;
                }
            }
            // The checked button follows NavKey, not PageKey, so the highlighted entry is whatever
            // NavKey names.
            nav.IsChecked = key == _shell.NavKey;

            const double pad = 12;
            nav.Padding = collapsed ? new Thickness(0, 10, 0, 10) : new Thickness(pad, 10, pad, 10);
            nav.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            // Every button built by BuildNav holds a DockPanel, so this only guards against other
            // content.
            if (nav.Content is not DockPanel panel) continue;
            foreach (var child in panel.Children.OfType<FrameworkElement>())
                if (child.Tag as string == "hide") child.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }
        ThemeSwitch.Apply(_shell.DarkMode);
    }

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so alt
        // shortcuts are matched by their actual key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

        // While a modal is up, page and screen shortcuts never fire. Keys other than Escape and
        // ctrl+Enter are left unhandled, so they still reach the modal's own controls.
        if (_shell.Modal is ModalVm modal)
        {
            if (key == Key.Escape) { modal.Close(); e.Handled = true; }
            else if (ctrl && key == Key.Enter) { CommitFocused(); modal.Submit(); e.Handled = true; }
            return;
        }
        if (!_shell.LoggedIn) return;

        // ctrl+B is checked before the function keys and the page, so no page can take it over.
        if (ctrl && key == Key.B) { _shell.SidebarCollapsed = !_shell.SidebarCollapsed; e.Handled = true; return; }
        switch (key)
        {
            case Key.F1: _shell.Go("dashboard"); e.Handled = true; return;
            case Key.F2: _shell.Go("billing"); e.Handled = true; return;
            case Key.F3: _shell.Go("inventory"); e.Handled = true; return;
            case Key.F6: _shell.Go("addstock"); e.Handled = true; return;
        }
        // ctrl+Enter saves, so the field being typed is committed before the page reads it, as in the
        // modal branch. Other keys are committed only after the page has taken them, so keys the page
        // does not handle go on to the focused control untouched.
        var save = ctrl && key == Key.Enter;
        if (save) CommitFocused();
        // A page returning false leaves e.Handled unset, and the key carries on to the focused
        // control.
        if (_shell.Page is IShortcuts s && s.Handle(key, ctrl, alt)) { if (!save) CommitFocused(); e.Handled = true; }
    }

    /// <summary>Flush the field being typed before ctrl+Enter or a page shortcut reads the bound value — otherwise Save uses the old quantity.</summary>
    private static void CommitFocused()
    {
        // Only a focused TextBox is flushed. Focus on any other control leaves nothing pending.
        if (Keyboard.FocusedElement is not TextBox t) return;
        // UpdateSource pushes the current text now, instead of waiting for the binding's normal
        // trigger (for TextBox.Text by default, losing focus).
        t.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // A date picker's box is not bound: the picker reads its text when the box loses focus.
        if (t.TemplatedParent is DatePicker) t.RaiseEvent(new RoutedEventArgs(LostFocusEvent));
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree below root. It returns the first child that
    /// is a T and passes where, or null if none does. Root itself is never tested.
    /// </summary>
    public static T? Find<T>(DependencyObject root, Func<T, bool> where) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t && where(t)) return t;
            var found = Find(child, where);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Section heading, page key, label, icon resource, shortcut badge text, badge colour, and who may see it.</summary>
    private static readonly (string? Section, string Key, string Label, string Icon, string Shortcut, string Badge, Func<Shell, bool> Show)[] NavItems =
    {
        ("WORKSTATION", "dashboard", "Dashboard", "IcoHome", "F1", "", _ => true),
        (null, "billing", "POS Billing Desk", "IcoBill", "F2", "orange", _ => true),
        (null, "allbills", "Sale Book", "IcoBook", "", "", _ => true),
        ("STOCK & PURCHASES", "inventory", "Inventory & Batches", "IcoBox", "F3", "", s => s.CanStock),
        (null, "itemMaster", "Item Master", "IcoFile", "", "", s => s.CanStock),
        (null, "purchase", "Purchase Book", "IcoSwap", "", "", s => s.CanStock),
        (null, "addstock", "New Purchase Entry", "IcoPlus", "F6", "teal", s => s.CanStock),
        ("INSIGHTS & TEAM", "reports", "Reports & GST", "IcoChart", "", "", s => s.CanStock),
        (null, "staff", "Staff & Users", "IcoUsers", "", "", s => s.IsOwner),
        ("SYSTEM", "more", "Settings & Tools", "IcoDots", "", "", _ => true),
    };
}
