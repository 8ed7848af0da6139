/*
 * Shows a promotion dialog whose buttons open a web page in the default browser, open a modal
 * activation dialog, or close it. After closing, the caller can read DismissForever to tell
 * whether the dismiss-forever button was used.
 */
using System.Diagnostics;
using System.Windows;
using Application = System.Windows.Application;

namespace WWMTool;

public partial class PremiumPromoWindow : Window
{
    /// <summary>
    /// Set only by the dismiss-forever button; every other way of closing leaves it false.
    /// </summary>
    public bool DismissForever { get; private set; }

    public PremiumPromoWindow()
    {
        InitializeComponent();
    }

    private void SubscribeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://premium.example/premium",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Parents the activation dialog to this window's owner, or to this window when it has
        // none.
        var dlg = new ActivatePremiumWindow
        {
            Owner = Owner ?? this
        };
        dlg.ShowDialog();
        // The promo closes only when activation reports success; otherwise the user is returned to
        // it.
        if (dlg.Activated)
            Close();
    }

    private void DismissForeverButton_Click(object sender, RoutedEventArgs e)
    {
        DismissForever = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
