// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>
/// A left menu pane: the menu items on top, the footer items at the bottom. A click on an item
/// selects it and raises <see cref="SelectionChanged"/> when the selection changed. There is no
/// back button or pane toggle, so those settings are only kept.
/// </summary>
public class NavigationView : ContentControl
{
    private readonly ItemsControl _menuItems = new();
    private readonly ItemsControl _footerMenuItems = new();

    public NavigationView()
    {
        var pane = new DockPanel();
        DockPanel.SetDock(_footerMenuItems, Dock.Bottom);
        pane.Children.Add(_footerMenuItems);
        pane.Children.Add(_menuItems);
        Content = pane;
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;

    public IList MenuItems => _menuItems.Items;

    public IList FooterMenuItems => _footerMenuItems.Items;

    public NavigationViewItem? SelectedItem { get; private set; }

    public NavigationViewBackButtonVisible IsBackButtonVisible { get; set; } = NavigationViewBackButtonVisible.Visible;

    public bool IsPaneToggleVisible { get; set; } = true;

    public NavigationViewPaneDisplayMode PaneDisplayMode { get; set; }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not NavigationViewItem item || ReferenceEquals(item, SelectedItem))
        {
            return;
        }

        SelectedItem = item;
        SelectionChanged?.Invoke(this, new RoutedEventArgs());
    }
}
