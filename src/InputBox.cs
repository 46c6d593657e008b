/*
 * Builds a small modal window in code with a prompt, a text box prefilled with the initial value,
 * and Save/Cancel buttons. It returns the edited text when Save is pressed and null when cancelled
 * or closed. The window and button styles come from the owner's resources, so those resource keys
 * must be reachable from the owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace MrezhovaKarta.App;

public static class InputBox
{
    public static string? Ask(Window owner, string prompt, string initial)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 10), MinWidth = 280 };
        var ok = new Button
        {
            Content = Loc.T("Save"), IsDefault = true, Style = (Style)owner.FindResource("PrimaryButton"),
        };
        var cancel = new Button { Content = Loc.T("Cancel"), IsCancel = true, Margin = new Thickness(0) };
        var w = new Window
        {
            Title = Loc.T("AppTitle"), Owner = owner, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Style = (Style)owner.FindResource("AppWindow"),
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Children =
                {
                    new TextBlock { Text = prompt },
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ok, cancel },
                    },
                },
            },
        };
        // Setting DialogResult closes the window and makes ShowDialog return true; Cancel relies
        // on IsCancel.
        ok.Click += (_, _) => { w.DialogResult = true; };
        // Focusing and selecting all after load lets typing replace the initial text at once.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? box.Text : null;
    }
}
