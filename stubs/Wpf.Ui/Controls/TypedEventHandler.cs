// Stand-in for the WPF-UI package: only what the App uses, working minimally on Windows.

using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>An event handler whose sender is typed.</summary>
public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args)
    where TSender : DependencyObject
    where TArgs : RoutedEventArgs;
