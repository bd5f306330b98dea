/*
 * Holds the editable state of a colour style editor: a private working recipe, a preview photo,
 * and the rendered output that WPF binds to. Each slider setter goes through UpdateRecipeFloat,
 * which clamps the value into the draft and raises PropertyChanged. Unless a load is in progress,
 * it also recomputes the mood swatches and re-renders into a reused BGRA buffer and
 * WriteableBitmap. Starters, imports and saved styles enter the draft through LoadRecipeIntoDraft
 * or ApplyStarterItem, which then announce all recipe-backed properties together. Save, import and
 * export go through UserStyleStore, gated by LicenseManager, and report as status or upsell text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyveTor.App.Rendering.PostEffects;
using SyveTor.App.Services;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using LicenseManager = SyveTor.Core.Licensing.LicenseManager;

namespace SyveTor.App.ViewModels;

/// <summary>
/// Interactive Style Studio session state (Free and Pro).
///
/// Supports:
/// - Starter 3D-LUT presets (Free baseline + Pro masters; live-editable on both tiers)
/// - Draft editing / iteration for existing user styles and starters
/// - Built-in Pro starters may be previewed and edited on Free; save is capped at 1 custom slot
/// - Live preview backed by StylePreviewRenderer (sample + user photo)
/// - Save/rename/import/export path through UserStyleStore
/// </summary>
public sealed class StyleStudioViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly UserStyleStore _userStyleStore;
    private readonly LicenseManager _licenseManager;
    private readonly LocalizationService _localization;
    private readonly bool _enableWriteableBitmap;

    /// <summary>
    /// The working recipe behind every slider; it is always either a fresh neutral recipe or a
    /// Clone of a source recipe, never the source object itself.
    /// </summary>
    private ColorStyleRecipe _draft;
    /// <summary>
    /// Id of the stored user style the draft edits; null means a new draft, and
    /// BuildCurrentRecipeSnapshot copies it into the snapshot Id.
    /// </summary>
    private string? _editingUserStyleId;
    /// <summary>
    /// Current preview input; SetSourcePhoto replaces it and keeps _renderedBgra sized to its pixel
    /// array.
    /// </summary>
    private PreviewImageBuffer _sourcePhoto;
    /// <summary>
    /// Output of RenderPreview, reused across renders; its length must equal _sourcePhoto.Pixels
    /// because the compare path copies the source straight into it.
    /// </summary>
    private byte[] _renderedBgra;
    /// <summary>
    /// Kept between renders and recreated only when null or when the photo size differs.
    /// </summary>
    private WriteableBitmap? _previewBitmap;

    private StyleStudioStarterItem? _selectedStarter;
    private HslBandOption _selectedHslBand;
    private bool _isShowingOriginal;
    /// <summary>
    /// True only while LoadRecipeIntoDraft swaps the draft; UpdateRecipeFloat calls in that window
    /// still store and notify but skip swatches and rendering, which the loader does once at the
    /// end.
    /// </summary>
    private bool _suppressUpdates;
    private bool _isStatusError;
    /// <summary>
    /// Id from the last successful SaveCustomStyle; loading another recipe does not clear it.
    /// </summary>
    private string? _lastSavedStyleId;
    
    // Default mood swatch colours
    private string _shadowSwatchHex = "#242424";
    private string _midtoneSwatchHex = "#7A7A7A";
    private string _highlightSwatchHex = "#E6E6E6";
    
    private string _statusMessage = string.Empty;
    private string _proUpsellMessage = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after a successful save with a Clone of the saved recipe, so handlers do not share
    /// the object the store returned.
    /// </summary>
    public event EventHandler<ColorStyleRecipe>? StyleSaved;
    /// <summary>
    /// Raised only by RequestUpgradeToPro; this class takes no other action for it.
    /// </summary>
    public event EventHandler? UpgradeToProRequested;

    public StyleStudioViewModel(
        UserStyleStore userStyleStore,
        LicenseManager licenseManager,
        LocalizationService localization,
        ColorStyleRecipe? initialRecipe = null,
        bool enableWriteableBitmap = true)
    {
        _userStyleStore = userStyleStore ?? throw new ArgumentNullException(nameof(userStyleStore));
        _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _enableWriteableBitmap = enableWriteableBitmap;

        // The 560 by 350 built-in sample is the first preview source, and the output buffer is
        // sized from its pixels so the first render can write into it directly.
        _sourcePhoto = StylePreviewRenderer.CreateSamplePhoto(560, 350);
        _renderedBgra = new byte[_sourcePhoto.Pixels.Length];
        // Start neutral; the branch below either replaces this with a loaded recipe or only gives
        // it a name.
        _draft = CreateNeutralRecipe();

        // Band keys must match the cases in GetActiveHslBand, since any other key would edit the
        // Red band; display names use localization with English fallback.
        HslBands = new[]
        {
            new HslBandOption("Red", GetLoc("Loc.StyleStudio.Hsl.Red", "Red"), "#E14B4B"),
            new HslBandOption("Orange", GetLoc("Loc.StyleStudio.Hsl.Orange", "Orange"), "#EA8C3A"),
            new HslBandOption("Yellow", GetLoc("Loc.StyleStudio.Hsl.Yellow", "Yellow"), "#E6C84F"),
            new HslBandOption("Green", GetLoc("Loc.StyleStudio.Hsl.Green", "Green"), "#4FA861"),
            new HslBandOption("Cyan", GetLoc("Loc.StyleStudio.Hsl.Cyan", "Cyan"), "#3CA8BA"),
            new HslBandOption("Blue", GetLoc("Loc.StyleStudio.Hsl.Blue", "Blue"), "#4B7BE5"),
            new HslBandOption("Magenta", GetLoc("Loc.StyleStudio.Hsl.Magenta", "Magenta"), "#C855A8")
        };
        // Red starts selected; the SelectedHslBand setter then keeps IsSelected true on exactly
        // one band.
        _selectedHslBand = HslBands[0];
        _selectedHslBand.IsSelected = true;

        // The collection must exist and be filled before LoadRecipeIntoDraft runs, because that
        // method looks up the matching starter by Id.
        StarterPresets = new ObservableCollection<StyleStudioStarterItem>();
        RebuildStarterPresets();

        if (initialRecipe != null)
        {
            LoadRecipeIntoDraft(initialRecipe);
        }
        else
        {
            _draft.Name = GetLoc("Loc.StyleStudio.DefaultCustomName", "My Custom Style");
            // Assigned to the field, not the property, so the "none" item shows as selected
            // without running ApplyStarterItem and rebuilding the neutral draft again.
            _selectedStarter = StarterPresets.FirstOrDefault();
        }

        // Through these subscriptions the license manager and store hold references to this
        // instance until Dispose removes them.
        _licenseManager.LicenseChanged += OnLicenseChanged;
        _userStyleStore.StylesChanged += OnUserStylesChanged;

        // Swatches and preview are computed here for whichever draft the branch above produced.
        RefreshMoodSwatches();
        RenderPreview();
    }

    public LocalizationService Localization => _localization;

    public ObservableCollection<StyleStudioStarterItem> StarterPresets { get; }
    public IReadOnlyList<HslBandOption> HslBands { get; }

    public bool IsProLicensed => _licenseManager.CurrentState.IsPro;
    public bool CanStartProTrial => _licenseManager.CanStartProTrial;

    /// <summary>
    /// True only after a stored user style is loaded or the draft is saved; starters and built-ins
    /// leave it false.
    /// </summary>
    public bool IsEditingExistingUserStyle => !string.IsNullOrWhiteSpace(_editingUserStyleId);
    public string? EditingUserStyleId => _editingUserStyleId;
    public string? LastSavedStyleId => _lastSavedStyleId;

    /// <summary>Photo buffer used for live preview generation.</summary>
    public PreviewImageBuffer SourcePhoto => _sourcePhoto;

    /// <summary>Latest LUT-graded BGRA output (read-only live preview buffer).</summary>
    public ReadOnlySpan<byte> CurrentRenderedBgra => _renderedBgra;

    /// <summary>WPF preview bitmap bound to the UI Image element.</summary>
    public WriteableBitmap? PreviewBitmap
    {
        get => _previewBitmap;
        private set
        {
            // Notification fires only for a new bitmap instance; the in-place pixel updates made
            // by RenderPreview raise nothing here.
            if (!ReferenceEquals(_previewBitmap, value))
            {
                _previewBitmap = value;
                OnPropertyChanged();
            }
        }
    }

    public bool HasCustomPreviewPhoto => !_sourcePhoto.IsSampleImage;
    /// <summary>
    /// For a loaded photo only the file name is shown; if Path.GetFileName yields null the label is
    /// "Photo".
    /// </summary>
    public string PreviewSourceLabel => _sourcePhoto.IsSampleImage
        ? GetLoc("Loc.StyleStudio.SamplePhotoLabel", "Built-in Sample Landscape")
        : Path.GetFileName(_sourcePhoto.SourcePath) ?? "Photo";

    public string FreeQuotaStatusText
    {
        get
        {
            if (IsProLicensed)
            {
                return GetLoc("Loc.StyleStudio.ProQuotaText", "Pro: Unlimited custom styles + JSON / .cube export");
            }

            // Free text shows the stored user-style count against a fixed cap of 1, e.g. "Free:
            // 1/1 custom style slot used" once one custom style exists.
            var used = _userStyleStore.Count;
            return string.Format(
                GetLoc("Loc.StyleStudio.FreeQuotaFormat", "Free: {0}/{1} custom style slot used (Pro unlocks unlimited + export)"),
                used,
                1);
        }
    }

    public string EditingModeBadgeText => IsEditingExistingUserStyle
        ? GetLoc("Loc.StyleStudio.ModeEditingCustom", "Editing Saved Custom Style")
        : GetLoc("Loc.StyleStudio.ModeNewCustom", "New Custom Style Draft");

    public StyleStudioStarterItem? SelectedStarter
    {
        get => _selectedStarter;
        set
        {
            // A null selection is ignored, so clearing the combo box never resets the draft;
            // reselecting the same item does not reapply it either.
            if (ReferenceEquals(_selectedStarter, value) || value == null)
            {
                return;
            }

            _selectedStarter = value;
            OnPropertyChanged();
            // Applying replaces the whole draft, so unsaved slider edits are discarded.
            ApplyStarterItem(value);
        }
    }

    public HslBandOption SelectedHslBand
    {
        get => _selectedHslBand;
        set
        {
            if (value == null || ReferenceEquals(_selectedHslBand, value))
            {
                return;
            }

            // The old band is unmarked before switching so one band stays selected, and the three
            // HSL sliders are re-announced because they read through GetActiveHslBand.
            _selectedHslBand.IsSelected = false;
            _selectedHslBand = value;
            _selectedHslBand.IsSelected = true;
            OnPropertyChanged();
            NotifyHslSliderPropertiesChanged();
        }
    }

    public bool IsShowingOriginal
    {
        get => _isShowingOriginal;
        set
        {
            if (_isShowingOriginal != value)
            {
                _isShowingOriginal = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BeforeAfterButtonText));
                // Toggling re-renders at once: true copies the untouched source, false regrades
                // it.
                RenderPreview();
            }
        }
    }

    public string BeforeAfterButtonText => _isShowingOriginal
        ? GetLoc("Loc.StyleStudio.ShowingOriginal", "Showing Original")
        : GetLoc("Loc.StyleStudio.CompareOriginal", "Compare Original");

    public string StyleName
    {
        get => _draft.Name;
        set
        {
            // Null becomes empty; an empty name is handled at save time, where
            // BuildCurrentRecipeSnapshot substitutes the default custom name.
            var normalized = value ?? string.Empty;
            if (!string.Equals(_draft.Name, normalized, StringComparison.Ordinal))
            {
                _draft.Name = normalized;
                OnPropertyChanged();
            }
        }
    }

    public string StyleDescription
    {
        get => _draft.Description;
        set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_draft.Description, normalized, StringComparison.Ordinal))
            {
                _draft.Description = normalized;
                OnPropertyChanged();
            }
        }
    }

    // --- Tone sliders ---
    public double Exposure
    {
        // Exposure is shown in recipe units with two decimals and clamped to -2..2; unlike the
        // percentage sliders it is not scaled by 100.
        get => Math.Round(_draft.Tone.Exposure, 2);
        set => UpdateRecipeFloat(() => _draft.Tone.Exposure, v => _draft.Tone.Exposure = Math.Clamp(v, -2f, 2f), (float)value);
    }

    public double Contrast
    {
        // UI shows human-friendly -100..+100; recipe stays in -1..1
        get => Math.Round(_draft.Tone.Contrast * 100.0, 0);
        // Example: a slider at 150 becomes 1.5, is clamped to 1 and reads back as 100; if the
        // recipe already held 1, UpdateRecipeFloat sees no change and raises nothing.
        set => UpdateRecipeFloat(() => _draft.Tone.Contrast, v => _draft.Tone.Contrast = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Highlights
    {
        get => Math.Round(_draft.Tone.Highlights * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Tone.Highlights, v => _draft.Tone.Highlights = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Shadows
    {
        get => Math.Round(_draft.Tone.Shadows * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Tone.Shadows, v => _draft.Tone.Shadows = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Fade
    {
        get => Math.Round(_draft.Tone.Fade * 100.0, 0);
        // Fade is capped at 0.35, so the UI range is 0..35; a slider at 50 is stored as 0.35.
        set => UpdateRecipeFloat(() => _draft.Tone.Fade, v => _draft.Tone.Fade = Math.Clamp(v, 0f, 0.35f), (float)(value / 100.0));
    }

    public double WhiteClip
    {
        get => Math.Round(_draft.Tone.WhiteClip * 100.0, 0);
        // White clip is limited to 0.75..1, shown as 75..100; a slider at 0 is stored as 0.75.
        set => UpdateRecipeFloat(() => _draft.Tone.WhiteClip, v => _draft.Tone.WhiteClip = Math.Clamp(v, 0.75f, 1f), (float)(value / 100.0));
    }

    // --- Color sliders ---
    public double Temperature
    {
        get => Math.Round(_draft.Color.Temperature * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Color.Temperature, v => _draft.Color.Temperature = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Tint
    {
        get => Math.Round(_draft.Color.Tint * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Color.Tint, v => _draft.Color.Tint = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Vibrance
    {
        get => Math.Round(_draft.Color.Vibrance * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Color.Vibrance, v => _draft.Color.Vibrance = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    public double Saturation
    {
        get => Math.Round(_draft.Color.Saturation * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Color.Saturation, v => _draft.Color.Saturation = Math.Clamp(v, -1f, 1f), (float)(value / 100.0));
    }

    // --- Split toning ---
    public double ShadowHue
    {
        get => Math.Round(_draft.SplitToning.ShadowHue, 0);
        // Split-toning hues stay in degrees, 0..360, with no percentage scaling.
        set => UpdateRecipeFloat(() => _draft.SplitToning.ShadowHue, v => _draft.SplitToning.ShadowHue = Math.Clamp(v, 0f, 360f), (float)value);
    }

    public double ShadowStrength
    {
        get => Math.Round(_draft.SplitToning.ShadowStrength * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.SplitToning.ShadowStrength, v => _draft.SplitToning.ShadowStrength = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    public double MidtoneHue
    {
        get => Math.Round(_draft.SplitToning.MidtoneHue, 0);
        set => UpdateRecipeFloat(() => _draft.SplitToning.MidtoneHue, v => _draft.SplitToning.MidtoneHue = Math.Clamp(v, 0f, 360f), (float)value);
    }

    public double MidtoneStrength
    {
        get => Math.Round(_draft.SplitToning.MidtoneStrength * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.SplitToning.MidtoneStrength, v => _draft.SplitToning.MidtoneStrength = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    public double HighlightHue
    {
        get => Math.Round(_draft.SplitToning.HighlightHue, 0);
        set => UpdateRecipeFloat(() => _draft.SplitToning.HighlightHue, v => _draft.SplitToning.HighlightHue = Math.Clamp(v, 0f, 360f), (float)value);
    }

    public double HighlightStrength
    {
        get => Math.Round(_draft.SplitToning.HighlightStrength * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.SplitToning.HighlightStrength, v => _draft.SplitToning.HighlightStrength = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    // --- HSL per-band (selected band only) ---
    public double SelectedHslHueShift
    {
        // Reads and writes whichever band GetActiveHslBand picks at call time, so changing the
        // band changes what these three properties refer to.
        get => Math.Round(GetActiveHslBand().HueShift, 0);
        // Hue shift is in degrees, clamped to -45..45.
        set => UpdateRecipeFloat(
            () => GetActiveHslBand().HueShift,
            v => GetActiveHslBand().HueShift = Math.Clamp(v, -45f, 45f),
            (float)value);
    }

    public double SelectedHslSaturation
    {
        get => Math.Round(GetActiveHslBand().Saturation * 100.0, 0);
        set => UpdateRecipeFloat(
            () => GetActiveHslBand().Saturation,
            v => GetActiveHslBand().Saturation = Math.Clamp(v, -1f, 1f),
            (float)(value / 100.0));
    }

    public double SelectedHslLuminance
    {
        get => Math.Round(GetActiveHslBand().Luminance * 100.0, 0);
        // Luminance is clamped to -0.5..0.5, so the UI shows -50..50.
        set => UpdateRecipeFloat(
            () => GetActiveHslBand().Luminance,
            v => GetActiveHslBand().Luminance = Math.Clamp(v, -0.5f, 0.5f),
            (float)(value / 100.0));
    }

    // --- Effect defaults ---
    public double DefaultIntensityPercent
    {
        // These effect values also feed RenderPreview directly as intensity, vignette strength and
        // grain strength.
        get => Math.Round(_draft.Effects.DefaultIntensity * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Effects.DefaultIntensity, v => _draft.Effects.DefaultIntensity = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    public double RecommendedVignettePercent
    {
        get => Math.Round(_draft.Effects.RecommendedVignette * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Effects.RecommendedVignette, v => _draft.Effects.RecommendedVignette = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    public double RecommendedFilmGrainPercent
    {
        get => Math.Round(_draft.Effects.RecommendedFilmGrain * 100.0, 0);
        set => UpdateRecipeFloat(() => _draft.Effects.RecommendedFilmGrain, v => _draft.Effects.RecommendedFilmGrain = Math.Clamp(v, 0f, 1f), (float)(value / 100.0));
    }

    // --- Mood swatches ---
    public string ShadowSwatchHex
    {
        get => _shadowSwatchHex;
        // Written only by RefreshMoodSwatches; SetField skips notification when the hex is
        // unchanged.
        private set => SetField(ref _shadowSwatchHex, value);
    }

    public string MidtoneSwatchHex
    {
        get => _midtoneSwatchHex;
        private set => SetField(ref _midtoneSwatchHex, value);
    }

    public string HighlightSwatchHex
    {
        get => _highlightSwatchHex;
        private set => SetField(ref _highlightSwatchHex, value);
    }

    // --- Status / feedback ---
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // HasStatusMessage is derived, so it is announced only when the message actually
            // changes.
            if (SetField(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(_statusMessage);

    public bool IsStatusError
    {
        get => _isStatusError;
        private set => SetField(ref _isStatusError, value);
    }

    public string ProUpsellMessage
    {
        get => _proUpsellMessage;
        private set
        {
            if (SetField(ref _proUpsellMessage, value))
            {
                OnPropertyChanged(nameof(HasProUpsellMessage));
            }
        }
    }

    public bool HasProUpsellMessage => !string.IsNullOrWhiteSpace(_proUpsellMessage);

    public void SelectHslBand(string bandKey)
    {
        // Keys match case-insensitively, so "red" selects the Red band; an unknown key leaves the
        // selection unchanged.
        var match = HslBands.FirstOrDefault(b => string.Equals(b.Key, bandKey, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            SelectedHslBand = match;
        }
    }

    public bool TryLoadPreviewPhoto(string filePath)
    {
        // A blank or missing path fails quietly with no status message; only exceptions from
        // loading are reported.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // The loader is given a maximum dimension of 840; SetSourcePhoto resizes the output
            // buffer whenever the pixel count differs from the current one.
            var photo = StylePreviewRenderer.LoadPhoto(filePath, maxDimension: 840);
            SetSourcePhoto(photo);
            ClearFeedback();
            return true;
        }
        catch (Exception ex)
        {
            SetStatusError(string.Format(
                GetLoc("Loc.StyleStudio.LoadPhotoFailed", "Unable to load preview photo: {0}"),
                ex.Message));
            return false;
        }
    }

    public void ResetToSamplePhoto()
    {
        // Restores the same 560 by 350 sample the constructor uses and clears any status or upsell
        // text.
        SetSourcePhoto(StylePreviewRenderer.CreateSamplePhoto(560, 350));
        ClearFeedback();
    }

    public void ResetAllParameters()
    {
        // Only the adjustments reset: name, description and _editingUserStyleId survive, so a
        // later save still targets the same stored style.
        var name = _draft.Name;
        var description = _draft.Description;
        _draft = CreateNeutralRecipe();
        _draft.Name = name;           // preserve existing name/description
        _draft.Description = description;

        // Written to the field, not through IsShowingOriginal, to avoid a second render; both
        // dependent properties are announced by hand instead.
        _isShowingOriginal = false;
        OnPropertyChanged(nameof(IsShowingOriginal));
        OnPropertyChanged(nameof(BeforeAfterButtonText));

        NotifyAllRecipePropertiesChanged();
        RefreshMoodSwatches();
        RenderPreview();
        ClearFeedback();
    }

    /// <summary>Deep-copy of the current draft as an editable/saveable user recipe.</summary>
    public ColorStyleRecipe BuildCurrentRecipeSnapshot()
    {
        // Sanitize runs on the clone, leaving the live draft as the user set it.
        var snapshot = _draft.Clone();
        snapshot.Sanitize();

        if (string.IsNullOrWhiteSpace(snapshot.Name))
        {
            snapshot.Name = GetLoc("Loc.StyleStudio.DefaultCustomName", "My Custom Style");
        }

        // An empty Id marks a new style; SaveCustomStyle learns the stored Id from the save
        // result.
        snapshot.Id = _editingUserStyleId ?? string.Empty;
        snapshot.IsBuiltIn = false;                   // always save as custom
        snapshot.Category = ColorStyleCategory.Custom;
        snapshot.RequiredTier = LicenseTier.Free;
        snapshot.LocalizationKey = null;              // custom styles use their own Name
        return snapshot;
    }

    /// <summary>
    /// Save the current draft as a custom style via the UserStyleStore.
    /// Returns the store result (SavedRecipe on success, upgrade hint on free-limit).
    /// Fires StyleSaved on success.
    /// </summary>
    public StyleSaveResult SaveCustomStyle(bool saveAsNew = false)
    {
        var snapshot = BuildCurrentRecipeSnapshot();

        if (saveAsNew)
        {
            // Clearing the Id after the snapshot is built sends it to the store as new even while
            // an existing style is loaded; the draft then follows the Id the result returns.
            snapshot.Id = string.Empty;   // force a fresh id
        }

        // Tier is read at save time, so a trial started during this session counts immediately.
        var result = _userStyleStore.SaveStyle(snapshot, isPro: _licenseManager.CurrentState.IsPro);

        // At the free cap only the upsell is shown and the status cleared; the draft and editing
        // Id stay as they were, so the existing slot can still be edited.
        if (result.Status == StyleSaveStatus.FreeLimitReached)
        {
            ProUpsellMessage = GetLoc(
                "Loc.StyleStudio.FreeLimitReachedUpsell",
                "Free edition includes 1 custom style slot. You can edit your existing custom style in-place, or upgrade to Pro for unlimited custom styles and JSON / .cube export.");
            StatusMessage = string.Empty; // avoid double feedback
            return result;
        }

        if (!result.Succeeded || result.SavedRecipe == null)
        {
            // Any other failure, or success without a recipe, is reported as an error with the
            // store's message or an English fallback.
            SetStatusError(result.ErrorMessage ?? "Failed to save custom style.");
            return result;
        }

        // From here the draft is bound to the saved Id, so the next save without saveAsNew passes
        // that Id; the name is copied back because the snapshot may have replaced an empty name
        // with the default.
        _editingUserStyleId = result.SavedRecipe.Id;
        _lastSavedStyleId = result.SavedRecipe.Id;
        _draft.Id = result.SavedRecipe.Id;
        _draft.Name = result.SavedRecipe.Name;

        ProUpsellMessage = string.Empty;
        SetStatusSuccess(string.Format(
            GetLoc("Loc.StyleStudio.SaveSuccessFormat", "Saved custom style \"{0}\" and applied to playback."),
            result.SavedRecipe.Name));

        // Rebuilt so the new or renamed style appears in the picker; the current selection is
        // restored by Id.
        RebuildStarterPresets();
        OnPropertyChanged(nameof(StyleName));
        OnPropertyChanged(nameof(IsEditingExistingUserStyle));
        OnPropertyChanged(nameof(EditingModeBadgeText));
        OnPropertyChanged(nameof(FreeQuotaStatusText));

        StyleSaved?.Invoke(this, result.SavedRecipe.Clone());
        return result;
    }

    public bool TryImportJsonStyle(string filePath)
    {
        // The license is checked before the path, so a Free user sees the upsell even when no file
        // was chosen.
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyProImportExportUpsell();
            return false;
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var importResult = _userStyleStore.ImportFromJsonFile(filePath);
        // An import that succeeds with zero styles counts as a failure; a null ErrorMessage then
        // shows as "Invalid JSON".
        if (!importResult.Succeeded || importResult.ImportedStyles.Count == 0)
        {
            SetStatusError(string.Format(
                GetLoc("Loc.Config.Effects.StyleImportFailedFormat", "Unable to import style JSON: {0}"),
                importResult.ErrorMessage ?? "Invalid JSON"));
            return false;
        }

        // Only the first imported style is loaded, though the message reports the total count.
        // Presets are rebuilt first so LoadRecipeIntoDraft can find its starter and enter editing
        // mode if the store holds its Id.
        var imported = importResult.ImportedStyles[0];
        RebuildStarterPresets();
        LoadRecipeIntoDraft(imported);
        ProUpsellMessage = string.Empty;
        SetStatusSuccess(string.Format(
            GetLoc("Loc.Config.Effects.StyleImportSuccessFormat", "Imported {0} custom style(s)."),
            importResult.ImportedStyles.Count));
        OnPropertyChanged(nameof(FreeQuotaStatusText));
        return true;
    }

    public bool TryExportDraftToJson(string destinationPath)
    {
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyProImportExportUpsell();
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return false;
        }

        try
        {
            var snapshot = BuildCurrentRecipeSnapshot();
            // An unsaved draft gets the Id "custom-style-draft" in the exported file only; the
            // draft itself is not changed.
            if (string.IsNullOrWhiteSpace(snapshot.Id))
            {
                snapshot.Id = "custom-style-draft";
            }

            UserStyleStore.ExportStyleToJsonFile(snapshot, destinationPath);
            ProUpsellMessage = string.Empty;
            SetStatusSuccess(string.Format(
                GetLoc("Loc.Config.Effects.StyleExportJsonSuccessFormat", "Style recipe exported to {0}"),
                destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            SetStatusError(string.Format(
                GetLoc("Loc.Config.Effects.StyleExportFailedFormat", "Unable to export style: {0}"),
                ex.Message));
            return false;
        }
    }

    public bool TryExportDraftToCube(string destinationPath)
    {
        if (!_licenseManager.CanImportExportStyles)
        {
            NotifyProImportExportUpsell();
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return false;
        }

        try
        {
            var snapshot = BuildCurrentRecipeSnapshot();
            // The LUT is baked at StyleLutBaker.DefaultSize; unlike the JSON path, an empty Id is
            // left as is.
            UserStyleStore.ExportStyleToCubeFile(snapshot, destinationPath, StyleLutBaker.DefaultSize);
            ProUpsellMessage = string.Empty;
            SetStatusSuccess(string.Format(
                GetLoc("Loc.Config.Effects.StyleExportCubeSuccessFormat", "3D LUT (.cube) exported to {0}"),
                destinationPath));
            return true;
        }
        catch (Exception ex)
        {
            SetStatusError(string.Format(
                GetLoc("Loc.Config.Effects.StyleExportFailedFormat", "Unable to export style: {0}"),
                ex.Message));
            return false;
        }
    }

    public void NotifyProImportExportUpsell()
    {
        // Sets only the upsell text; StatusMessage keeps whatever it held.
        ProUpsellMessage = GetLoc(
            "Loc.Config.Effects.ProImportExportUpsell",
            "Importing and exporting shareable .lfstyle.json recipes or Adobe .cube 3D LUTs requires SyveTor Pro.");
    }

    public void RequestUpgradeToPro()
    {
        UpgradeToProRequested?.Invoke(this, EventArgs.Empty);
    }

    public LicenseState StartProTrial()
    {
        // License properties are announced here directly instead of waiting for LicenseChanged,
        // and the returned state chooses the message.
        var state = _licenseManager.StartProTrial();
        OnPropertyChanged(nameof(IsProLicensed));
        OnPropertyChanged(nameof(CanStartProTrial));
        OnPropertyChanged(nameof(FreeQuotaStatusText));

        // An active trial is checked before paid Pro; a state with neither means no Pro was
        // granted and is reported as an error.
        if (state.IsTrialActive)
        {
            ProUpsellMessage = string.Empty;
            SetStatusSuccess(GetLoc("Loc.Config.General.TrialStartedSuccess",
                "7-day Pro free trial activated! Enjoy all Pro transitions, styles, and online galleries."));
        }
        else if (state.IsPaidPro)
        {
            ProUpsellMessage = string.Empty;
            SetStatusSuccess(GetLoc("Loc.Config.General.LicenseImportSuccess",
                "Pro license activated! All Pro features are now unlocked."));
        }
        else
        {
            SetStatusError(GetLoc("Loc.Config.General.TrialUnavailable",
                "The 7-day free trial has already been used on this device."));
        }

        return state;
    }

    public void Dispose()
    {
        // Removing the handlers releases the references the license manager and store hold to this
        // instance.
        _licenseManager.LicenseChanged -= OnLicenseChanged;
        _userStyleStore.StylesChanged -= OnUserStylesChanged;
    }

    private void LoadRecipeIntoDraft(ColorStyleRecipe recipe)
    {
        // The finally block clears suppression even if Clone or Sanitize throws.
        _suppressUpdates = true;
        try
        {
            // Always work on a clone so edits never mutate the source catalog/store objects.
            _draft = recipe.Clone();
            _draft.Sanitize();

            // Editing mode needs a non-built-in recipe whose Id the store currently holds;
            // anything else becomes a new draft with no Id.
            if (!recipe.IsBuiltIn && _userStyleStore.TryGetById(recipe.Id, out _))
            {
                _editingUserStyleId = recipe.Id;
            }
            else
            {
                // Editing a starter / built-in preset as a "new style draft"
                _editingUserStyleId = null;
                var baseName = ResolveRecipeDisplayName(recipe);
                var copySuffix = GetLoc("Loc.StyleStudio.CopySuffix", "Custom");
                // Example: a built-in whose display name is "Teal" becomes "Teal (Custom)" with
                // the English suffix; a blank display name falls back to the default custom name.
                _draft.Name = string.IsNullOrWhiteSpace(baseName) ? GetLoc("Loc.StyleStudio.DefaultCustomName", "My Custom Style") : $"{baseName} ({copySuffix})";
                _draft.Id = string.Empty;
                _draft.IsBuiltIn = false;
                _draft.LocalizationKey = null;
            }

            // Keep picker in sync using true VM selection
            _selectedStarter = StarterPresets.FirstOrDefault(s =>
                string.Equals(s.Id, recipe.Id, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _suppressUpdates = false;
        }

        // Notifications are raised only after suppression is lifted and the draft is complete, so
        // bindings read a consistent recipe.
        OnPropertyChanged(nameof(SelectedStarter));
        OnPropertyChanged(nameof(IsEditingExistingUserStyle));
        OnPropertyChanged(nameof(EditingModeBadgeText));
        NotifyAllRecipePropertiesChanged();
        RefreshMoodSwatches();
        RenderPreview();
    }

    private void ApplyStarterItem(StyleStudioStarterItem item)
    {
        if (item.Recipe == null)
        {
            // "None / Original" starter
            _editingUserStyleId = null;
            // Unlike LoadRecipeIntoDraft, this path keeps _selectedStarter as the chosen item and
            // does not set suppression.
            _draft = CreateNeutralRecipe();
            _draft.Name = GetLoc("Loc.StyleStudio.DefaultCustomName", "My Custom Style");
            OnPropertyChanged(nameof(IsEditingExistingUserStyle));
            OnPropertyChanged(nameof(EditingModeBadgeText));
            NotifyAllRecipePropertiesChanged();
            RefreshMoodSwatches();
            RenderPreview();
            ClearFeedback();
            return;
        }

        // Free users can pick Pro presets here to live-preview/edit (and save 1 custom draft).
        LoadRecipeIntoDraft(item.Recipe);

        // The hint goes through SetStatusSuccess, not as an error, and the early return keeps
        // ClearFeedback from erasing it.
        if (item.IsProBuiltIn && !IsProLicensed)
        {
            SetStatusSuccess(GetLoc("Loc.StyleStudio.ProPreviewHint",
                "Live previewing a Pro master style — tweak sliders freely and save up to 1 custom style on Free, or upgrade to Pro to unlock all built-in styles."));
            return;
        }

        ClearFeedback();
    }

    private void RebuildStarterPresets()
    {
        // The Id is captured before Clear empties the collection that held the old item.
        var currentStarterId = _selectedStarter?.Id;
        StarterPresets.Clear();

        // Starter 0: neutral baseline
        StarterPresets.Add(new StyleStudioStarterItem(
            id: "none",
            displayName: GetLoc("Loc.Style.Original.Name", "Original (Neutral)"),
            recipe: null,
            isProBuiltIn: false,
            isUserStyle: false));

        // User customs
        foreach (var userStyle in _userStyleStore.GetAll())
        {
            // User styles get a star prefix and are listed after the "none" starter at index 0 and
            // before all built-ins.
            StarterPresets.Add(new StyleStudioStarterItem(
                id: userStyle.Id,
                displayName: "★ " + userStyle.Name,
                recipe: userStyle,
                isProBuiltIn: false,
                isUserStyle: true));
        }

        // Built-in catalog
        foreach (var builtIn in BuiltInStyleCatalog.All)
        {
            StarterPresets.Add(new StyleStudioStarterItem(
                id: builtIn.Id,
                displayName: ResolveRecipeDisplayName(builtIn),
                recipe: builtIn,
                isProBuiltIn: builtIn.RequiredTier == LicenseTier.Pro,
                isUserStyle: false));
        }

        // Restore selection by id if still present (keeps combo display correct)
        if (!string.IsNullOrWhiteSpace(currentStarterId))
        {
            // Written to the field so restoring the selection never reapplies a starter or
            // overwrites the draft; an Id that no longer exists leaves no selection.
            _selectedStarter = StarterPresets.FirstOrDefault(s =>
                string.Equals(s.Id, currentStarterId, StringComparison.OrdinalIgnoreCase));
            OnPropertyChanged(nameof(SelectedStarter));
        }
    }

    private void SetSourcePhoto(PreviewImageBuffer photo)
    {
        _sourcePhoto = photo;
        // Recreate output buffer when photo dimensions change
        if (_renderedBgra.Length != photo.Pixels.Length)
        {
            // Reallocated only when the pixel count differs; a new photo with the same count
            // reuses the buffer.
            _renderedBgra = new byte[photo.Pixels.Length];
        }

        // Clearing the field directly makes RenderPreview build a fresh bitmap, and assigning it
        // through PreviewBitmap then raises the change.
        _previewBitmap = null; // force recreation on next render
        OnPropertyChanged(nameof(HasCustomPreviewPhoto));
        OnPropertyChanged(nameof(PreviewSourceLabel));
        RenderPreview();
    }
    private void UpdateRecipeFloat(Func<float> getter, Action<float> setter, float newValue, [CallerMemberName] string? propertyName = null)
    {
        // NaN and infinities from a binding are dropped before they reach the recipe.
        if (!float.IsFinite(newValue))
        {
            return;
        }

        // The value is read before and after the setter, so the comparison uses the clamped,
        // stored value rather than the requested one.
        var before = getter();
        setter(newValue);
        var after = getter();

        // Only refresh when the clamped value actually changed.
        if (Math.Abs(after - before) < 0.0005f)
        {
            return;
        }

        // propertyName comes from CallerMemberName, so each slider property announces itself.
        OnPropertyChanged(propertyName);

        // Swatches and preview are skipped while a load is in progress; the loader refreshes both
        // once when it finishes.
        if (!_suppressUpdates)
        {
            RefreshMoodSwatches();
            RenderPreview();
        }
    }

    private HslBandAdjustment GetActiveHslBand()
    {
        // "Red" and any unrecognised key both fall through to the Red band.
        return _selectedHslBand.Key switch
        {
            "Orange" => _draft.Hsl.Orange,
            "Yellow" => _draft.Hsl.Yellow,
            "Green" => _draft.Hsl.Green,
            "Cyan" => _draft.Hsl.Cyan,
            "Blue" => _draft.Hsl.Blue,
            "Magenta" => _draft.Hsl.Magenta,
            _ => _draft.Hsl.Red
        };
    }

    private void RefreshMoodSwatches()
    {
        // Swatches are derived from the whole draft, so any slider may change them; each hex
        // setter notifies only if its value differs.
        var swatches = StyleLutBaker.ComputeMoodSwatches(_draft);
        ShadowSwatchHex = swatches.ShadowHex;
        MidtoneSwatchHex = swatches.MidtoneHex;
        HighlightSwatchHex = swatches.HighlightHex;
    }

    private void RenderPreview()
    {
        // Compare mode shows the source pixels unchanged, bypassing the grade and every effect.
        if (_isShowingOriginal)
        {
            _sourcePhoto.Pixels.AsSpan().CopyTo(_renderedBgra);
        }
        else
        {
            // The grain is a stateless hash, so every render of the same draft is identical and
            // grain does not shift between slider moves.
            StylePreviewRenderer.RenderPreviewBgra32(
                _sourcePhoto.Pixels,
                _renderedBgra,
                _sourcePhoto.Width,
                _sourcePhoto.Height,
                _draft,
                intensity: _draft.Effects.DefaultIntensity,
                vignetteStrength: _draft.Effects.RecommendedVignette,
                filmGrainStrength: _draft.Effects.RecommendedFilmGrain);
        }

        // With bitmaps disabled only _renderedBgra is updated, which callers read through
        // CurrentRenderedBgra.
        if (!_enableWriteableBitmap)
        {
            return;
        }

        // A new bitmap is made when none exists or the photo size changed; otherwise the existing
        // bitmap is updated in place.
        if (_previewBitmap == null ||
            _previewBitmap.PixelWidth != _sourcePhoto.Width ||
            _previewBitmap.PixelHeight != _sourcePhoto.Height)
        {
            PreviewBitmap = StylePreviewRenderer.CreateWriteableBitmap(_renderedBgra, _sourcePhoto.Width, _sourcePhoto.Height);
        }
        else
        {
            StylePreviewRenderer.UpdateWriteableBitmap(_previewBitmap, _renderedBgra, _sourcePhoto.Width, _sourcePhoto.Height);
        }
    }

    /// <summary>
    /// Announces every property backed by _draft and is called whenever the draft object is
    /// replaced; a new recipe-backed property must be added here or its control shows a stale
    /// value.
    /// </summary>
    private void NotifyAllRecipePropertiesChanged()
    {
        OnPropertyChanged(nameof(StyleName));
        OnPropertyChanged(nameof(StyleDescription));
        OnPropertyChanged(nameof(Exposure));
        OnPropertyChanged(nameof(Contrast));
        OnPropertyChanged(nameof(Highlights));
        OnPropertyChanged(nameof(Shadows));
        OnPropertyChanged(nameof(Fade));
        OnPropertyChanged(nameof(WhiteClip));
        OnPropertyChanged(nameof(Temperature));
        OnPropertyChanged(nameof(Tint));
        OnPropertyChanged(nameof(Vibrance));
        OnPropertyChanged(nameof(Saturation));
        OnPropertyChanged(nameof(ShadowHue));
        OnPropertyChanged(nameof(ShadowStrength));
        OnPropertyChanged(nameof(MidtoneHue));
        OnPropertyChanged(nameof(MidtoneStrength));
        OnPropertyChanged(nameof(HighlightHue));
        OnPropertyChanged(nameof(HighlightStrength));
        OnPropertyChanged(nameof(DefaultIntensityPercent));
        OnPropertyChanged(nameof(RecommendedVignettePercent));
        OnPropertyChanged(nameof(RecommendedFilmGrainPercent));
        NotifyHslSliderPropertiesChanged();
    }

    private void NotifyHslSliderPropertiesChanged()
    {
        OnPropertyChanged(nameof(SelectedHslHueShift));
        OnPropertyChanged(nameof(SelectedHslSaturation));
        OnPropertyChanged(nameof(SelectedHslLuminance));
    }

    private void SetStatusSuccess(string message)
    {
        IsStatusError = false;
        StatusMessage = message;
    }

    private void SetStatusError(string message)
    {
        IsStatusError = true;
        StatusMessage = message;
    }

    private void ClearFeedback()
    {
        IsStatusError = false;
        StatusMessage = string.Empty;
        ProUpsellMessage = string.Empty;
    }

    private string ResolveRecipeDisplayName(ColorStyleRecipe recipe)
    {
        // The localized name under LocalizationKey plus ".Name" is tried first; a GetString result
        // equal to the key counts as missing.
        if (!string.IsNullOrWhiteSpace(recipe.LocalizationKey))
        {
            var key = recipe.LocalizationKey + ".Name";
            var localized = _localization.GetString(key);
            if (!string.Equals(localized, key, StringComparison.Ordinal))
            {
                return localized;
            }
        }

        // Otherwise the recipe Name is used, or the Id when Name is blank.
        return string.IsNullOrWhiteSpace(recipe.Name) ? recipe.Id : recipe.Name;
    }

    /// <summary>Localization with explicit English fallback.</summary>
    private string GetLoc(string key, string fallback)
    {
        var value = _localization.GetString(key);
        // Same rule as ResolveRecipeDisplayName: a result equal to the key counts as untranslated,
        // and the English fallback is returned.
        return string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
    }

    /// <summary>
    /// Only the members set here are fixed; tone, colour, split toning and HSL keep the defaults
    /// ColorStyleRecipe gives them. DefaultIntensity of 1 previews the grade at full strength.
    /// </summary>
    private static ColorStyleRecipe CreateNeutralRecipe() => new()
    {
        Id = string.Empty,
        Name = string.Empty,
        Description = string.Empty,
        Category = ColorStyleCategory.Custom,
        RequiredTier = LicenseTier.Free,
        IsBuiltIn = false,
        Effects = new StyleEffectDefaults
        {
            DefaultIntensity = 1f,
            RecommendedVignette = 0f,
            RecommendedFilmGrain = 0f
        }
    };

    private void OnLicenseChanged(object? sender, LicenseState e)
    {
        OnPropertyChanged(nameof(IsProLicensed));
        OnPropertyChanged(nameof(CanStartProTrial));
        OnPropertyChanged(nameof(FreeQuotaStatusText));
        // Becoming Pro clears any shown upsell; losing Pro does not bring one back.
        if (e.IsPro)
        {
            ProUpsellMessage = string.Empty;
        }
    }

    private void OnUserStylesChanged(object? sender, EventArgs e)
    {
        // Only the quota text refreshes; the starter list is rebuilt only by the constructor, save
        // and import paths of this class.
        OnPropertyChanged(nameof(FreeQuotaStatusText));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns true only on a change, which lets StatusMessage and ProUpsellMessage announce
        // their derived flags only then.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
