namespace SyveTor.Core.Display;

/// <summary>
/// 單一螢幕/顯示器的快照資訊 —— 對外抽象的「螢幕」型別，讓使用者介面與業務邏輯
/// 完全不須以 DISPLAY_DEVICE.DeviceName（如 \\.\DISPLAY1）等硬體字串作為識別依據。
/// </summary>
/// <remarks>
/// <para><b>跨重開機穩定性（重要）：</b></para>
/// <para>
/// GDI 的 DeviceName（<c>\\.\DISPLAY1</c>、<c>\\.\DISPLAY2</c>…）只是 Windows 在每次開機/
/// 拔插螢幕後重新枚舉時臨時指派的編號，<b>開機後順序可能互換</b>。因此 <see cref="DisplayIndex"/>
/// 只是「目前這一次執行時」的顯示順序，而 <see cref="ScreenKey"/> 才是跨啟動、跨拔插都盡可能
/// 保持不變的穩定識別碼。凡是把識別結果寫入持久設定，都應以 <see cref="ScreenKey"/> 為 key。
/// </para>
/// <para><see cref="ScreenKey"/> 的製作優先順序（高 → 低）：</para>
/// <list type="number">
/// <item><description><b>EDID 序號（最穩）</b>：製造商代碼 + 產品編碼 + 序號，即使換插座/PnP ID 改變也照樣穩定。</description></item>
/// <item><description><b>PnP 硬體識別碼（次穩）</b>：正規化後的 PnP 裝置路徑。</description></item>
/// <item><description><b>GDI DeviceName（最後備援）</b>：抓不到 PnP/EDID 時使用。</description></item>
/// </list>
/// <para>
/// 若同一次枚舉內有多台螢幕得到相同的基礎 Key，系統會在基礎 Key 之後附加
/// 簡短的區分尾碼 <c>#XXXXXXXX</c>，確保同一次枚舉內仍可唯一辨識而不互相覆蓋。
/// </para>
/// </remarks>
public sealed record ScreenInfo
{
    /// <summary>標準顯示 DPI（未縮放）。</summary>
    public const uint StandardDpi = 96;

    /// <summary>
    /// 穩定、跨開機仍保持不變的螢幕識別碼（例如 <c>EDID:DEL-A12F-1A2B3C4D</c>、
    /// <c>PNP:DISPLAY\DELA12F\5&amp;1A2B3C</c>、<c>GDI:\\.\DISPLAY1</c>）。
    /// 這是供業務邏輯、設定持久化使用的「真正 key」；<see cref="DisplayIndex"/> 與 <see cref="DeviceName"/>
    /// 不應作為持久化 key。
    /// </summary>
    public required string ScreenKey { get; init; }

    /// <summary>
    /// 以 1 起算的顯示順序（最左/最上為優先），純粹是「這次執行」推導出來的派生值，僅應用於螢幕選擇器
    /// 等 UI 排序與顯示，<b>不可作為跨重開機的穩定 key 或持久化設定</b>。
    /// </summary>
    public required int DisplayIndex { get; init; }

    /// <summary>
    /// GDI 硬體裝置名稱（例如 <c>\\.\DISPLAY1</c>）—— 僅供內部的 EnumDisplaySettings /
    /// CreateDC 等 API 呼叫使用，<b>不應直接向使用者顯示</b>，也不應作為持久化識別碼（開機後順序會漂移）。
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// Windows 分配給螢幕的裝置路徑；用於建立 <see cref="ScreenKey"/>。預設為空字串。
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// 面向使用者的螢幕名稱。優先使用 EDID 的使用者友善名稱，其次為「製造商代碼 + 產品編碼」，
    /// 再其次為 GDI 裝置字串；都取不到時退回裝置名稱或 <c>Display</c>。
    /// </summary>
    public required string FriendlyName { get; init; }

    /// <summary>製造商的三字母縮寫（例如 <c>DEL</c>、<c>SAM</c>）；解析不到時為 null。</summary>
    public string? ManufacturerCode { get; init; }

    /// <summary>產品編碼；解析不到時為 null。</summary>
    public string? ProductCode { get; init; }

    /// <summary>螢幕序號；遇到無意義的制式序號（例如 0、1234567890123、16843009、DEFAULT）時刻意保持為 null。</summary>
    public string? SerialNumber { get; init; }

    /// <summary>Win32 HMONITOR 控制代碼。</summary>
    public nint MonitorHandle { get; init; }

    /// <summary>是否為 Windows 主螢幕（<c>MONITORINFOF_PRIMARY</c>）。</summary>
    public bool IsPrimary { get; init; }

    /// <summary>螢幕桌面邊界，使用虛擬桌面的像素座標系統（可為負數）。</summary>
    public required PixelRect Bounds { get; init; }

    /// <summary>工作區；不含工作列等佔據的區域，優先使用此區域來放置子視窗。</summary>
    public required PixelRect WorkArea { get; init; }

    /// <summary>
    /// 有效 DPI 水平值；<see cref="ScaleFactor"/> 即以此值/96 推導。預設為 <see cref="StandardDpi"/>（96）。
    /// </summary>
    public uint DpiX { get; init; } = StandardDpi;

    /// <summary>有效 DPI 垂直值；同上。</summary>
    public uint DpiY { get; init; } = StandardDpi;

    /// <summary>DPI 縮放比例（相對於標準的 100%）。</summary>
    public double ScaleFactor => DpiX > 0 ? DpiX / (double)StandardDpi : 1.0;

    /// <summary>
    /// 螢幕方向（以 <see cref="Bounds"/> 的寬高比衍生）；寬高相等時視為橫向。
    /// </summary>
    public DisplayOrientation Orientation =>
        Bounds.Width >= Bounds.Height ? DisplayOrientation.Landscape : DisplayOrientation.Portrait;

    /// <summary>螢幕寬高比 = Bounds.Width / Bounds.Height（高度為 0 以下時回傳 1）。</summary>
    public double AspectRatio => Bounds.Height > 0 ? Bounds.Width / (double)Bounds.Height : 1.0;

    /// <summary>
    /// 比較此快照與另一份快照的邊界 / 工作區 / DPI / 主螢幕旗標 / 控制代碼 / 裝置名稱是否有差異，
    /// 供判斷是否需要重新定位視窗與同步面板版面。
    /// </summary>
    public bool HasGeometryOrDpiChanged(ScreenInfo other) =>
        Bounds != other.Bounds ||
        WorkArea != other.WorkArea ||
        DpiX != other.DpiX ||
        DpiY != other.DpiY ||
        IsPrimary != other.IsPrimary ||
        MonitorHandle != other.MonitorHandle ||
        !string.Equals(DeviceName, other.DeviceName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 螢幕方向類型（以寬高比衍生） —— 供 <see cref="ScreenInfo.Orientation"/> 及後續 UI 顯示使用。
/// </summary>
public enum DisplayOrientation
{
    /// <summary>
    /// Chosen whenever Bounds.Width &gt;= Bounds.Height, so square monitors and empty 0×0 bounds
    /// are both reported as Landscape. As the first member it is also the enum's default value.
    /// </summary>
    Landscape,
    /// <summary>
    /// Chosen only when height is strictly greater than width, e.g. 1080×1920 bounds on a monitor
    /// rotated to portrait; a 1920×1920 panel is never Portrait.
    /// </summary>
    Portrait
}
