using System.Windows;

namespace SyveTor.App.Windows;

/// <summary>
/// Modal dialog with the licence terms and disclaimer, opened from the About section. The Close
/// button is the cancel button, which ends the dialog.
/// </summary>
public sealed partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }
}
