/*
 * Splash window whose status line is replaced through SetStatus.
 */
using System.Windows;

namespace OBMETO.MachineMonitor;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    public void SetStatus(string text)
    {
        StatusLabel.Text = text;
    }
}
