/*
 * Offers two fixed hotkeys; each button stores its choice in ChosenHotkey, sets DialogResult to
 * true and closes, so ShowDialog returns true only after a pick.
 */
using System.Windows;

namespace PrivaDor.UI;

public partial class HotkeyConflictDialog : Window
{
    public string? ChosenHotkey { get; private set; }

    public HotkeyConflictDialog()
    {
        InitializeComponent();
    }

    private void UseCtrlBacktick_Click(object sender, RoutedEventArgs e)
    {
        ChosenHotkey = "Ctrl+`";
        DialogResult = true;
        Close();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        ChosenHotkey = "Win+Ctrl";
        DialogResult = true;
        Close();
    }
}
