/*
 * Shows a centered alert window with an exclamation sound when the quota is used up, offering an
 * upgrade or a way back. Upgrade opens a payment page for the user in the default browser, and
 * both actions close the window.
 */
using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Input;
using PrivaDor.Utilities;

namespace PrivaDor.UI;

public partial class QuotaExceededWindow : Window
{
    private readonly string _userId;

    public QuotaExceededWindow(string userId)
    {
        InitializeComponent();
        _userId = userId;

        // Set localized text
        MsgText.Text = I18n.T("quota.exceeded_msg");
        UpgradeText.Text = I18n.T("quota.upgrade");
        DismissText.Text = I18n.T("nav.back");

        // Center on screen
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Play alert sound
        SystemSounds.Exclamation.Play();
    }

    void Upgrade_Click(object s, MouseButtonEventArgs e)
    {
        // An empty or null user ID skips the browser launch, but the window still closes.
        if (!string.IsNullOrEmpty(_userId))
        {
            string callback = Uri.EscapeDataString("privador://payment-success");
            string url = $"https://api.example/pay.html?userId={Uri.EscapeDataString(_userId)}&callback={callback}";
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        Close();
    }

    void Dismiss_Click(object s, MouseButtonEventArgs e) => Close();
}
