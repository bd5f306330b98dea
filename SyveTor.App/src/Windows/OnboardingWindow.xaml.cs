/*
 * Runs the first-run onboarding wizard as a thin shell over its view model. The constructor binds
 * the view model as DataContext and attaches the window to the theme service taken from it. Folder
 * picking, drag and drop, removal and step navigation are all passed to the view model. The three
 * finishing actions share one pattern: disable the window, await the view model, set a true dialog
 * result and close on success, or log and stay open on failure. OnClosed detaches the theme and
 * disposes the view model, so the window owns that view model once constructed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using SyveTor.App.Services;
using SyveTor.App.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using WpfWindow = System.Windows.Window;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfControl = System.Windows.Controls.Control;

namespace SyveTor.App.Windows;

public sealed partial class OnboardingWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly OnboardingViewModel _viewModel;
    private readonly ThemeService _themeService;

    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _viewModel = viewModel;
        // The theme service comes from the view model, so the constructor's attach and the detach
        // in OnClosed use the same instance.
        _themeService = viewModel.ThemeService;

        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the view model.
        DataContext = _viewModel;
        _themeService.AttachWindow(this, Wpf.Ui.Controls.WindowBackdropType.Mica);
    }

    public OnboardingViewModel ViewModel => _viewModel;

    protected override void OnClosed(EventArgs e)
    {
        _themeService.DetachWindow(this);
        // The view model is disposed with the window, so it must not be reused once the window has
        // closed.
        _viewModel.Dispose();
        base.OnClosed(e);
    }

    private void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Folders.AddFolder"),
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, and both cancel and null leave the folder list
        // untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Multi-select: FolderNames carries every selected folder; otherwise
        // fall back to the single FolderName.
        if (dialog.FolderNames is { Length: > 0 } folderNames)
        {
            foreach (var folderName in folderNames)
            {
                // Each selected path is offered separately, and the result of TryAddFolder is
                // ignored here.
                _viewModel.TryAddFolder(folderName);
            }
        }
        else if (!string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _viewModel.TryAddFolder(dialog.FolderName);
        }
    }

    private void OnAddPicturesFolderClick(object sender, RoutedEventArgs e)
    {
        _viewModel.TryAddPicturesFolder();
    }

    private async void OnStartPrivateMuseumModeClick(object sender, RoutedEventArgs e)
    {
        // Disabling the whole window blocks repeated clicks while the async work runs, and the
        // finally block re-enables it on every path.
        IsEnabled = false;
        try
        {
            // Capturing the context keeps the continuation on the UI thread, which DialogResult
            // and Close require.
            await _viewModel.ApplyPrivateMuseumModeAsync().ConfigureAwait(true);
            TrySetDialogResult(true);
            Close();
        }
        catch (Exception ex)
        {
            // The exception is logged rather than rethrown, because it would otherwise escape an
            // async void handler. The window stays open so the user can retry.
            RuntimeLog.Error("Onboarding", "Failed to apply Private Museum Mode.", ex);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void OnRemoveFolderClick(object sender, RoutedEventArgs e)
    {
        // Remove buttons carry their folder path in Tag, and any other sender is ignored.
        if (sender is FrameworkElement { Tag: string folderPath })
        {
            _viewModel.RemoveFolder(folderPath);
        }
    }

    private void OnFolderDragOver(object sender, WpfDragEventArgs e)
    {
        // The Copy cursor appears when at least one dropped path is an existing directory. A drop
        // of files only shows None.
        if (e.Data.GetDataPresent(WpfDataFormats.FileDrop)
            && e.Data.GetData(WpfDataFormats.FileDrop) is string[] paths
            && paths.Any(Directory.Exists))
        {
            e.Effects = WpfDragDropEffects.Copy;
        }
        else
        {
            e.Effects = WpfDragDropEffects.None;
        }

        // Marking the event handled keeps default drag handling from overriding Effects.
        e.Handled = true;
    }

    private void OnFolderDrop(object sender, WpfDragEventArgs e)
    {
        if (e.Data.GetDataPresent(WpfDataFormats.FileDrop)
            && e.Data.GetData(WpfDataFormats.FileDrop) is string[] paths)
        {
            // All dropped paths are passed on unfiltered, and AddDroppedFolders decides which ones
            // are used.
            _viewModel.AddDroppedFolders(paths);
        }

        e.Handled = true;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PreviousStep();
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        _viewModel.NextStep();
    }

    private async void OnFinishClick(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            await _viewModel.CompleteAsync();
            TrySetDialogResult(true);
            Close();
        }
        catch (Exception ex)
        {
            RuntimeLog.Error("Onboarding", "Failed to complete onboarding.", ex);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private async void OnSkipClick(object sender, RoutedEventArgs e)
    {
        IsEnabled = false;
        try
        {
            await _viewModel.SkipAsync();
            TrySetDialogResult(true);
            Close();
        }
        catch (Exception ex)
        {
            RuntimeLog.Error("Onboarding", "Failed to skip onboarding.", ex);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void TrySetDialogResult(bool result)
    {
        try
        {
            // Setting DialogResult succeeds only when the window was opened with ShowDialog.
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            // Modeless window; DialogResult throws InvalidOperationException.
        }
    }
}
