namespace SyveTor.Core.Config.Models;

/// <summary>
/// Defines a single downloadable gallery source shown in the Online Gallery panel.
///
/// <para><b>Adding a new source:</b> push a new element to the
/// <c>OnlineGallery.Sources</c> array in Settings.json. No C# changes required.</para>
///
/// <para><b>Default sources (seeded by AppConfig.DefaultForFirstRun):</b></para>
/// <list type="bullet">
///   <item>Pexels  — https://www.pexels.com/search/&lt;query&gt;/</item>
///   <item>Unsplash — https://source.unsplash.com/featured/?&lt;query&gt;</item>
///   <item>Pixabay  — https://pixabay.com/images/search/&lt;query&gt;/</item>
/// </list>
/// </summary>
public sealed class OnlineGallerySourceConfig
{
    /// <summary>
    /// Display name shown in the Online Gallery Source dropdown.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Search URL template. Use <c>{query}</c> as the placeholder for the search term.
    /// The backend substitutes the URL-encoded query before opening the browser.
    /// </summary>
    public string SearchUrlTemplate { get; set; } = "";
}

/// <summary>
/// Global configuration for the Online Gallery feature.
/// Lives under the <c>"OnlineGallery"</c> key in AppConfig.
///
/// <para>The panel only appears when <see cref="Enabled"/> is <c>true</c>.
/// The explicit activation toggle makes the feature opt-in rather than always-on.</para>
/// </summary>
public sealed class OnlineGalleryGlobalConfig
{
    /// <summary>
    /// Whether the Online Gallery panel is visible in Settings GUI.
    /// Defaults to <c>false</c> so the feature is hidden until the user explicitly opts in.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Folder where downloaded images are saved.
    /// </summary>
    public string DownloadFolder { get; set; } = "";

    /// <summary>
    /// When <c>true</c>, SyveTor automatically registers
    /// <see cref="DownloadFolder"/> as an active local folder source after each save,
    /// so the next slide rotation picks up the new image without any manual config change.
    /// </summary>
    public bool AutoAddToLocalFolders { get; set; } = true;

    /// <summary>
    /// Merged list of built-in and custom search sources shown in the UI.
    /// </summary>
    public List<OnlineGallerySourceConfig> Sources { get; set; } = [];
}
