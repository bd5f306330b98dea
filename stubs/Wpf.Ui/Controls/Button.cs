// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A standard button; the Primary appearance fills it with the system accent colour.</summary>
public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance = ControlAppearance.Secondary;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            if (value == ControlAppearance.Primary)
            {
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                Foreground = Brushes.White;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }
}
