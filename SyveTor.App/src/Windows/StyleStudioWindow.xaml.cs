/*
 * Code-behind for the style studio window. It opens native file dialogs for loading a preview
 * photo, importing a style JSON and exporting the draft as JSON or a .cube LUT, then passes the
 * chosen path to the view model. The remaining buttons forward directly to view-model methods.
 * Import and export first check IsProLicensed; without a license they show the upsell and never
 * open a dialog. The window owns the view model and disposes it once the window has closed.
 */
using System.Linq;
using System.Windows;
using SyveTor.App.Services;
using SyveTor.App.ViewModels;
using Wpf.Ui.Controls;

using OpenFileDialog      = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog      = Microsoft.Win32.SaveFileDialog;

namespace SyveTor.App.Windows;

/// <summary>
/// Code-behind bridging native file pickers and the MVVM
/// <see cref="StyleStudioViewModel"/>.
/// </summary>
public partial class StyleStudioWindow : FluentWindow
{
    private readonly StyleStudioViewModel _viewModel;

    public StyleStudioWindow(StyleStudioViewModel viewModel)
    {
        // The null check runs before the view model is stored or used as DataContext.
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        // DataContext is assigned before InitializeComponent, so bindings resolve against the view
        // model from the first load.
        DataContext = _viewModel;

        InitializeComponent();

        // Disposal is tied to Closed, so the view model must not be reused after this window
        // closes.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void OnLoadPhotoClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.StyleStudio.LoadPhoto"),
            Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; only an explicit true, meaning the user confirmed,
        // passes a path on, and cancel does nothing.
        if (dialog.ShowDialog(this) == true)
        {
            // Whatever TryLoadPreviewPhoto reports is not inspected here.
            _viewModel.TryLoadPreviewPhoto(dialog.FileName);
        }
    }

    private void OnUseSamplePhotoClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetToSamplePhoto();
    }

    private void OnSelectHslBandClick(object sender, RoutedEventArgs e)
    {
        // Tag holds the band key.
        if (sender is FrameworkElement fe && fe.Tag is string band)
        {
            // A sender without a string Tag is ignored silently.
            _viewModel.SelectHslBand(band);
        }
    }

    private void OnResetParametersClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetAllParameters();
    }

    private void OnSaveStyleClick(object sender, RoutedEventArgs e)
    {
        // The flag is the only difference from the save-as-new handler below.
        _viewModel.SaveCustomStyle(false);
    }

    private void OnSaveAsNewStyleClick(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveCustomStyle(true);
    }

    private void OnImportJsonClick(object sender, RoutedEventArgs e)
    {
        // The license check comes first, so unlicensed users get the upsell instead of a file
        // dialog.
        if (!_viewModel.IsProLicensed)
        {
            _viewModel.NotifyProImportExportUpsell();
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ImportStyleJson"),
            Filter = "SyveTor Style (*.lfstyle.json;*.json)|*.lfstyle.json;*.json|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryImportJsonStyle(dialog.FileName);
        }
    }

    private void OnExportJsonClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.IsProLicensed)
        {
            _viewModel.NotifyProImportExportUpsell();
            return;
        }

        // The style name becomes the suggested file name, with "custom-style" used when the name
        // is blank.
        var suggestedName = SanitizeFileName(_viewModel.StyleName, "custom-style");
        // The suggestion carries the double extension ".lfstyle.json", and AddExtension with
        // DefaultExt appends it if the user types a name without one.
        var dialog = new SaveFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ExportStyleJson"),
            Filter = "SyveTor Style (*.lfstyle.json)|*.lfstyle.json|JSON (*.json)|*.json",
            FileName = suggestedName + ".lfstyle.json",
            AddExtension = true,
            DefaultExt = ".lfstyle.json"
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryExportDraftToJson(dialog.FileName);
        }
    }

    private void OnExportCubeClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.IsProLicensed)
        {
            _viewModel.NotifyProImportExportUpsell();
            return;
        }

        var suggestedName = SanitizeFileName(_viewModel.StyleName, "custom-style");
        // Same flow as the JSON export, but offering only the .cube filter and extension.
        var dialog = new SaveFileDialog
        {
            Title = _viewModel.Localization.GetString("Loc.Config.Effects.ExportStyleCube"),
            Filter = "3D LUT (*.cube)|*.cube",
            FileName = suggestedName + ".cube",
            AddExtension = true,
            DefaultExt = ".cube"
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.TryExportDraftToCube(dialog.FileName);
        }
    }

    private void OnStartProTrialClick(object sender, RoutedEventArgs e)
    {
        _viewModel.StartProTrial();
    }

    private void OnUpgradeToProClick(object sender, RoutedEventArgs e)
    {
        _viewModel.RequestUpgradeToPro();
        // Closing right after the request also fires Closed, which disposes the view model.
        Close();
    }

    /// <summary>
    /// Null or whitespace input returns the fallback. Otherwise the name is trimmed and each
    /// character invalid in a file name becomes '-', so "A:B" turns into "A-B".
    /// </summary>
    private static string SanitizeFileName(string? name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var cleaned = new string(name
            .Trim()
            .Select(ch => invalid.Contains(ch) ? '-' : ch)
            .ToArray());

        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }
}
