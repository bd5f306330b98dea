namespace SyveTor.Core.Display;

/// <summary>
/// 螢幕拓撲變更事件引數 —— 公開 <b>「目前的螢幕清單」</b> 與 <b>「這次異動差異」</b>。
/// <para>
/// <see cref="CurrentScreens"/> 與 <see cref="Added"/>/<see cref="Removed"/>/<see cref="Modified"/> 分離：
/// 前者給「完整清單」來重建狀態（例如螢幕選擇器）；後者給「這次異動了什麼」來精確操作，
/// 例如重新定位視窗或同步設定面板版面。
/// </para>
/// <para>
/// 事件訂閱者不應修改這些清單。
/// </para>
/// </summary>
public sealed class ScreenTopologyChangedEventArgs : EventArgs
{
    /// <summary>
    /// All four lists must be non-null, because HasChanges reads Count on Added, Removed and
    /// Modified.
    /// </summary>
    public ScreenTopologyChangedEventArgs(
        IReadOnlyList<ScreenInfo> currentScreens,
        IReadOnlyList<ScreenInfo> added,
        IReadOnlyList<ScreenInfo> removed,
        IReadOnlyList<ScreenInfo> modified)
    {
        // The lists are stored exactly as passed, not copied, so a caller that changes them later
        // also changes what subscribers see.
        CurrentScreens = currentScreens;
        Added = added;
        Removed = removed;
        Modified = modified;
    }

    /// <summary>
    /// 此刻完整的螢幕清單（每筆皆含以 ScreenKey 為基礎的唯一識別碼），
    /// 呼叫方可直接拿來重建螢幕選擇器狀態或以 ScreenKey 為 key 做比對。
    /// </summary>
    public IReadOnlyList<ScreenInfo> CurrentScreens { get; }

    /// <summary>此次變化 — 新增的螢幕。</summary>
    public IReadOnlyList<ScreenInfo> Added { get; }

    /// <summary>此次變化 — 移除的螢幕。</summary>
    public IReadOnlyList<ScreenInfo> Removed { get; }

    /// <summary>
    /// 此次變化 — 仍存在但邊界/工作區/DPI/旗標有變動的螢幕；呼叫方可據此重新定位視窗並同步設定面板版面。
    /// </summary>
    public IReadOnlyList<ScreenInfo> Modified { get; }

    /// <summary>
    /// 本次通知是否至少含有一項差異（新增/移除/變動其中之一不為空）。
    /// </summary>
    public bool HasChanges => Added.Count > 0 || Removed.Count > 0 || Modified.Count > 0;
}
