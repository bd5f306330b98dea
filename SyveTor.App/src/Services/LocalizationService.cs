using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Packaging;
using System.Threading;
using System.Windows;

namespace SyveTor.App.Services;

/// <summary>
/// Singleton responsible for switching the active WPF localization resource dictionary.
///
/// Design notes
/// ------------
/// * We build an explicit fallback + active dictionary pair and add them to the
///   application's merged dictionaries, tagged with the localization marker
///   (<see cref="LocalizationMarkerKey"/>). Subsequent language switches *replace* the
///   marker-tagged dictionaries instead of piling up extra children indefinitely.
/// * The fallback dictionary is always <c>en-US</c>, so any key missing from a localized
///   resource (e.g. because it has not been translated yet) resolves gracefully without
///   exposing the raw key to the user.
/// * Strings are exposed both via <see cref="GetString"/> for code-behind code and via
///   the application resources for XAML lookups.
/// * Thread safety: all mutating operations enter a private <see cref="_syncRoot"/> lock and
///   <see cref="CurrentLanguage"/> / <see cref="CurrentCulture"/> expose immutable snapshots.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// Marker key embedded on every injected localization dictionary so we can find and
    /// remove them on the next swap without walking the whole merged dictionary tree.
    /// </summary>
    private const string LocalizationMarkerKey = "__SyveTor.LocalizationLayer";

    /// <summary>
    /// Value stored under the marker key on the always-loaded fallback layer.
    /// </summary>
    private const string FallbackLayerValue = "Fallback";

    /// <summary>
    /// Value stored under the marker key on the currently active localization layer.
    /// Replaced on every <see cref="SetLanguage"/> call with the new target language.
    /// </summary>
    private const string ActiveLayerValue = "Active";

    /// <summary>
    /// Partial path (relative to the SyveTor.App component root) used both when
    /// registering built-in languages and when matching resource-dictionary URIs:
    /// a URI matches if it contains "Resources/Localization/Strings." case-insensitively.
    /// </summary>
    private const string ResourceFolderPrefix = "Resources/Localization/Strings.";

    private readonly System.Func<System.Windows.ResourceDictionary?> _targetResourcesProvider;
    private readonly Lock _syncRoot = new();
    private readonly List<LanguageOption> _languages = [];
    private readonly Dictionary<string, LanguageOption> _languagesByTag = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _prefixAliases = new(StringComparer.OrdinalIgnoreCase);
    private string _currentLanguage = DefaultLanguage;
    private CultureInfo _currentCulture = CultureInfo.GetCultureInfo(DefaultLanguage);
    private ResourceDictionary _fallbackDictionary;
    private ResourceDictionary _activeDictionary;

    /// <summary>
    /// Fires after a language switch has been applied. Use this when code — not
    /// a XAML binding — needs to refresh static text (e.g. setting <c>TextBlock.Text</c> directly).
    /// </summary>
    public event EventHandler<LanguageChangedEventArgs>? LanguageChanged;

    /// <summary>Default language used when callers omit an explicit culture tag.</summary>
    public const string DefaultLanguage = "en-US";

    /// <summary>Process-wide shared instance.</summary>
    public static LocalizationService Shared => SharedInstance.Value;

    /// <summary>Creates a localization service bound to the current WPF application resources.</summary>
    public LocalizationService(Func<ResourceDictionary?>? targetResourcesProvider = null)
    {
        EnsurePackUriSchemeRegistered();
        _targetResourcesProvider = targetResourcesProvider ?? (() => Application.Current?.Resources);
        // Must come before LoadDictionary: LoadDictionaryLocked indexes _languagesByTag directly
        // and throws KeyNotFoundException for a tag that is not registered.
        RegisterBuiltInLanguages();
        _fallbackDictionary = LoadDictionary(DefaultLanguage);
        // Active starts as the same instance as fallback. Nothing is merged into the application
        // resources until the first SetLanguage call.
        _activeDictionary = _fallbackDictionary;
    }

    /// <summary>Currently active normalized language tag.</summary>
    public string CurrentLanguage
    {
        get { using var scope = _syncRoot.EnterScope(); return _currentLanguage; }
    }

    /// <summary>Currently active culture used by formatting APIs.</summary>
    public CultureInfo CurrentCulture
    {
        get { using var scope = _syncRoot.EnterScope(); return _currentCulture; }
    }

    /// <summary>Ordered list of built-in and registered languages.</summary>
    public IReadOnlyList<LanguageOption> SupportedLanguages
    {
        // Returns a copy, so callers can enumerate it while another thread registers languages.
        get { using var scope = _syncRoot.EnterScope(); return [.. _languages]; }
    }

    /// <summary>Adds a language metadata entry for pickers and prefix-only aliases.</summary>
    public void RegisterLanguage(LanguageOption option, IEnumerable<string>? aliases = null)
    {
        ArgumentNullException.ThrowIfNull(option);
        if (string.IsNullOrWhiteSpace(option.CultureTag))
        {
            throw new ArgumentException("Culture tag cannot be empty.", nameof(option));
        }

        using var _ = _syncRoot.EnterScope();
        var normalizedTag = option.CultureTag.Trim();
        var normalizedOption = option with { CultureTag = normalizedTag };
        // Re-registering an existing tag replaces the entry in place, so its position in the
        // picker list is kept.
        var existingIndex = _languages.FindIndex(l => string.Equals(l.CultureTag, normalizedTag, StringComparison.OrdinalIgnoreCase));
        if (existingIndex >= 0)
        {
            _languages[existingIndex] = normalizedOption;
        }
        else
        {
            _languages.Add(normalizedOption);
        }

        _languagesByTag[normalizedTag] = normalizedOption;
        var dashIndex = normalizedTag.IndexOf('-');
        if (dashIndex > 0)
        {
            var prefix = normalizedTag[..dashIndex];
            // TryAdd means the first tag registered with a prefix owns it. A later "en-GB"
            // registration does not take "en" from "en-US". Explicit aliases below overwrite
            // instead.
            _prefixAliases.TryAdd(prefix, normalizedTag);
        }

        if (aliases is not null)
        {
            foreach (var alias in aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    // Explicit aliases overwrite, so the last registration that lists an alias
                    // owns it.
                    _prefixAliases[alias.Trim()] = normalizedTag;
                }
            }
        }
    }

    /// <summary>Normalizes a culture tag or alias to a registered language tag.</summary>
    public string NormalizeLanguageTag(string? languageTag)
    {
        using var _ = _syncRoot.EnterScope();
        return NormalizeLanguageTagLocked(languageTag);
    }

    /// <summary>
    /// Activates a resource dictionary for the supplied culture tag. Unknown tags fall back
    /// to <see cref="DefaultLanguage"/> and the resolved language tag is returned.
    /// </summary>
    public string SetLanguage(string? languageTag)
    {
        string previousNormalizedLanguage;
        string normalizedTag;
        CultureInfo resolvedCulture;
        bool shouldRaiseEvent;

        using (_syncRoot.EnterScope())
        {
            previousNormalizedLanguage = _currentLanguage;

            normalizedTag = NormalizeLanguageTagLocked(languageTag);
            // A registered tag that the OS does not know keeps its dictionary, but it formats with
            // the en-US culture.
            resolvedCulture = ResolveCultureSafe(normalizedTag);

            var fallback = _fallbackDictionary ?? LoadDictionaryLocked(DefaultLanguage);
            _fallbackDictionary = fallback;

            // en-US reuses the fallback instance, so only one dictionary is loaded.
            var active = string.Equals(normalizedTag, DefaultLanguage, StringComparison.OrdinalIgnoreCase)
                ? fallback
                : LoadDictionaryLocked(normalizedTag);
            _activeDictionary = active;

            _currentLanguage = normalizedTag;
            _currentCulture = resolvedCulture;
            shouldRaiseEvent = !string.Equals(
                previousNormalizedLanguage,
                normalizedTag,
                StringComparison.OrdinalIgnoreCase);

            // Removal and re-insertion happen inside the lock, so two concurrent SetLanguage calls
            // cannot interleave and leave extra layers behind.
            ApplyDictionariesToTargetLocked(fallback, active, normalizedTag);
        }

        // Keep the UI culture in sync with the active language.
        CultureInfo.CurrentUICulture = resolvedCulture;

        // Raised only when the normalized tag changed, outside the lock. Setting "en" while en-US
        // is active reapplies the dictionaries but raises nothing.
        if (shouldRaiseEvent)
        {
            LanguageChanged?.Invoke(this, new LanguageChangedEventArgs(
                previousNormalizedLanguage, normalizedTag, resolvedCulture));
        }

        return normalizedTag;
    }

    /// <summary>
    /// Resolves the value associated with <paramref name="key"/> against the active language,
    /// falling back to the default language and finally to <paramref name="key"/> itself.
    /// </summary>
    public string GetString(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        using var _ = _syncRoot.EnterScope();
        // Active layer first: covers both explicitly translated keys and untranslated keys
        // that legitimately match the default-language value.
        if (_activeDictionary is not null && _activeDictionary.Contains(key) && _activeDictionary[key] is string active)
        {
            return active;
        }

        // Reached when the active layer lacks the key or holds a non-string value under it.
        if (_fallbackDictionary is not null && _fallbackDictionary.Contains(key) && _fallbackDictionary[key] is string fallback)
        {
            return fallback;
        }

        // Last resort is a normal lookup on the target resources, including their merged
        // dictionaries. When no layer defines a string, the key itself is returned.
        var resources = _targetResourcesProvider();
        if (resources is not null && resources[key] is string raw)
        {
            return raw;
        }

        return key;
    }

    /// <summary>
    /// Convenience wrapper around <see cref="string.Format(IFormatProvider, string, object?[])"/>
    /// that uses the currently active culture for both template lookup and numeric/date
    /// formatting.
    /// </summary>
    public string Format(string key, params object?[] args)
    {
        var template = GetString(key);
        // With no args the template is returned unformatted. So "{0}" comes back as "{0}" and
        // stray braces cannot throw FormatException.
        return args.Length == 0 ? template : string.Format(CurrentCulture, template, args);
    }

    /// <summary>Loads the resource dictionary for the given (normalized) language tag.</summary>
    public ResourceDictionary LoadDictionary(string languageTag)
    {
        using var _ = _syncRoot.EnterScope();
        // Normalizes first, so an unknown tag loads the en-US dictionary instead of throwing.
        var normalized = NormalizeLanguageTagLocked(languageTag);
        return LoadDictionaryLocked(normalized);
    }

    private static readonly Lazy<LocalizationService> SharedInstance = new(() => new LocalizationService());

    private void RegisterBuiltInLanguages()
    {
        RegisterLanguage(new LanguageOption(DefaultLanguage, "English (United States)", "English", BuildPackUri(DefaultLanguage)),
            aliases: new[] { "en", "en-GB", "en-CA", "en-AU" });
        RegisterLanguage(new LanguageOption("zh-CN", "简体中文", "Chinese (Simplified)", BuildPackUri("zh-CN")),
            aliases: new[] { "zh", "zh-Hans", "zh-Hans-CN", "zh-SG" });
        RegisterLanguage(new LanguageOption("fr-FR", "Français", "French", BuildPackUri("fr-FR")),
            aliases: new[] { "fr", "fr-CA", "fr-BE", "fr-CH" });
    }

    private string NormalizeLanguageTagLocked(string? languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag))
        {
            return DefaultLanguage;
        }

        // Underscores are accepted: "zh_CN" becomes "zh-CN". Lookup order is exact tag, then
        // alias, then the input's prefix. "fr-LU" resolves via "fr" to "fr-FR", and "de-DE" falls
        // through to en-US.
        var trimmed = languageTag.Trim().Replace('_', '-');
        if (_languagesByTag.TryGetValue(trimmed, out var exact))
        {
            return exact.CultureTag;
        }

        if (_prefixAliases.TryGetValue(trimmed, out var alias))
        {
            return alias;
        }

        var dashIndex = trimmed.IndexOf('-');
        if (dashIndex > 0)
        {
            var prefix = trimmed[..dashIndex];
            if (_prefixAliases.TryGetValue(prefix, out var prefixAlias))
            {
                return prefixAlias;
            }
        }

        return DefaultLanguage;
    }

    private ResourceDictionary LoadDictionaryLocked(string normalizedTag)
    {
        EnsurePackUriSchemeRegistered();
        // Callers must pass a normalized, registered tag; anything else throws
        // KeyNotFoundException.
        var option = _languagesByTag[normalizedTag];
        // Builds a fresh dictionary on every call; assigning Source loads the pack XAML.
        return new ResourceDictionary { Source = option.ResourceUri };
    }

    /// <summary>
    /// Replaces the marker-tagged localization block in the target resource collection with
    /// the given fallback (and optional active) dictionaries. Always tag the new entries with
    /// the marker so the next swap can find them.
    /// </summary>
    private void ApplyDictionariesToTargetLocked(ResourceDictionary fallbackDict, ResourceDictionary activeDict, string targetLanguage)
    {
        var target = _targetResourcesProvider();
        if (target is null)
        {
            return;
        }

        var collection = target.MergedDictionaries;

        // Walks backwards so RemoveAt does not shift entries not yet visited. Unmarked
        // dictionaries loaded from the localization folder, such as ones declared in XAML, are
        // removed too.
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            if (IsLocalizationDictionary(collection[i]))
            {
                collection.RemoveAt(i);
            }
        }

        var fallbackWithMarker = CloneForLayer(fallbackDict, FallbackLayerValue);
        // Fallback is added before active. WPF searches later merged dictionaries first, so the
        // active layer overrides the fallback for shared keys.
        collection.Add(fallbackWithMarker);

        // For en-US only the fallback layer is merged.
        if (!string.Equals(targetLanguage, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
        {
            var activeWithMarker = CloneForLayer(activeDict, ActiveLayerValue);
            collection.Add(activeWithMarker);
        }
    }

    /// <summary>
    /// Returns the same string resources as <paramref name="source"/> while adding the
    /// localization marker key. Pack-sourced dictionaries keep their <see cref="ResourceDictionary.Source"/>;
    /// dictionaries without a source are copied entry-by-entry.
    /// </summary>
    private static ResourceDictionary CloneForLayer(ResourceDictionary source, string layerTag)
    {
        // The marker goes on a new dictionary, so the cached fallback and active dictionaries used
        // by GetString never carry the marker key.
        var clone = new ResourceDictionary();

        if (source.Source is not null)
        {
            clone.Source = source.Source;
        }
        else
        {
            foreach (var key in source.Keys)
            {
                clone[key] = source[key];
            }
        }

        clone[LocalizationMarkerKey] = layerTag;
        return clone;
    }

    private static bool IsLocalizationDictionary(ResourceDictionary dictionary)
    {
        if (dictionary.Contains(LocalizationMarkerKey))
        {
            return true;
        }

        // Second test catches localization dictionaries that were merged without the marker.
        var source = dictionary.Source?.OriginalString;
        if (string.IsNullOrEmpty(source))
        {
            return false;
        }

        return source.Contains(ResourceFolderPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static Uri BuildPackUri(string cultureTag)
    {
        EnsurePackUriSchemeRegistered();
        return new Uri(
            $"pack://application:,,,/SyveTor.App;component/{ResourceFolderPrefix}{cultureTag}.xaml",
            UriKind.Absolute);
    }

    private static CultureInfo ResolveCultureSafe(string cultureTag)
    {
        try
        {
            return CultureInfo.GetCultureInfo(cultureTag);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo(DefaultLanguage);
        }
    }

    /// <summary>
    /// Makes sure the <c>pack</c> URI scheme is registered by running the static constructors
    /// of <see cref="PackUriHelper"/> and <see cref="Application"/>.
    /// Idempotent and safe to call from any WPF thread at startup.
    /// </summary>
    private static void EnsurePackUriSchemeRegistered()
    {
        // Only the PackUriHelper constructor is guarded. Running a class constructor that has
        // already run is a no-op, so repeated calls are cheap.
        if (!UriParser.IsKnownScheme("pack"))
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PackUriHelper).TypeHandle);
        }

        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Application).TypeHandle);
    }
}
