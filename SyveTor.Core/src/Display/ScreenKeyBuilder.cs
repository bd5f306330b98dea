using System.Security.Cryptography;

namespace SyveTor.Core.Display;

/// <summary>
/// 螢幕識別鍵（<see cref="ScreenInfo.ScreenKey"/>）的建立器。
/// <para>
/// 將原始硬體快照（GDI + PnP + EDID/WMI）合併：解析 EDID → 序號有效性過濾 → 重複 Key 消歧 →
/// 依顯示位置排出 <see cref="ScreenInfo.DisplayIndex"/>，產生「以 ScreenKey 為 key 的螢幕清單」。
/// </para>
/// <para>
/// GDI 的 DeviceName（<c>\\.\DISPLAY1</c>、<c>\\.\DISPLAY2</c>…）只是 Windows 在每次開機/
/// 拔插螢幕後重新列舉時<b>臨時指派</b>的編號，<b>開機後可能漂移</b>；
/// 若拿來當持久化識別碼，下次開機順序互換時視窗就無法回到原本的螢幕。因此基礎 Key 的優先順序為：
/// </para>
/// <list type="number">
/// <item><description><b>EDID 序號（最穩）</b>：Key = <c>EDID:製造商代碼-產品編碼-序號</c>
///   （例如 <c>EDID:DEL-A12F-1A2B3C4D</c>），換插座、PnP ID 變動也穩定；</description></item>
/// <item><description><b>PnP 硬體識別碼（次穩）</b>：Key = <c>PNP:</c> + 正規化後的 PnP 裝置路徑；</description></item>
/// <item><description><b>GDI DeviceName（最後備援）</b>：Key = <c>GDI:</c> + 裝置名稱，抓不到 PnP/EDID 時使用。</description></item>
/// </list>
/// <para>
/// 若同一次列舉內有兩台以上螢幕得到相同的基礎 Key，會在基礎 Key 之後附加由 PnP 路徑（無則 DeviceName）
/// 的 SHA256 前 4 位元組推導的 8 位十六進位尾碼 <c>#XXXXXXXX</c> 消歧；仍重複時再附加 <c>-2</c>、<c>-3</c>…。
/// </para>
/// </summary>
public static class ScreenKeyBuilder
{
    /// <summary>
    /// 被視為「沒有識別資訊」的制式序號；這些序號不拿來建立 Key。
    /// </summary>
    private static readonly HashSet<string> PlaceholderSerials = new(StringComparer.OrdinalIgnoreCase)
    {
        "0",
        "1234567890123",
        "16843009", // 0x01010101, frequent bad firmware placeholder
        "DEFAULT",
        "NONE",
        "N/A",
        "NA",
        "UNKNOWN",
        "NOT AVAILABLE",
        "SERIAL",
        "TO BE FILLED BY O.E.M.",
    };

    /// <summary>
    /// 正規化 PnP 裝置路徑：去除 <c>\\?\</c> 前綴、截掉 <c>#{GUID}</c> 介面類別尾碼、
    /// 把 <c>#</c> 換成反斜線並修剪反斜線，最後轉為大寫。
    /// </summary>
    public static string NormalizePnpDeviceId(string? rawDeviceId)
    {
        if (string.IsNullOrWhiteSpace(rawDeviceId)) return string.Empty;
        var text = rawDeviceId.Trim();
        // Example: \\?\DISPLAY#DELA12F#5&1A2B3C#{...} becomes DISPLAY\DELA12F\5&1A2B3C, the same
        // shape that NormalizeWmiInstanceName produces.
        if (text.StartsWith(@"\\?\", StringComparison.Ordinal)) text = text[4..];
        // The #{ cut must come before '#' is replaced. After the replacement the marker is gone,
        // and the interface GUID would stay in the key.
        var guidIndex = text.IndexOf("#{", StringComparison.Ordinal);
        if (guidIndex >= 0) text = text[..guidIndex];
        text = text.Replace('#', '\\').Trim('\\');
        return text.ToUpperInvariant();
    }

    /// <summary>
    /// 正規化 WMI 螢幕實例名稱：去除結尾的 <c>_數字</c> 實例尾碼、把 <c>/</c> 換成反斜線、
    /// 修剪反斜線並轉為大寫，以便與正規化後的 PnP 裝置路徑比對。
    /// </summary>
    public static string NormalizeWmiInstanceName(string? rawInstanceName)
    {
        if (string.IsNullOrWhiteSpace(rawInstanceName)) return string.Empty;
        var text = rawInstanceName.Trim();
        var suffixIndex = text.LastIndexOf('_');
        // The tail is stripped only when it is one or more ASCII digits after a '_' that is not
        // the first character. So DISPLAY\DELA12F\5&1A2B3C_0 loses "_0", but a name ending in "_"
        // or "_A" stays as it is.
        if (suffixIndex > 0 && suffixIndex < text.Length - 1 && text[(suffixIndex + 1)..].All(char.IsAsciiDigit))
            text = text[..suffixIndex];
        return text.Replace('/', '\\').Trim('\\').ToUpperInvariant();
    }

    /// <summary>
    /// 該序號是否足以作為識別依據。空值/空白、長度不足 2、制式占位序號，
    /// 以及全由同一個 <c>0</c>、<c>F</c>、<c>X</c>、<c>?</c>、<c>*</c>、<c>-</c> 字元組成的序號都視為無效。
    /// </summary>
    public static bool IsMeaningfulSerial(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        var value = serial.Trim();
        if (value.Length < 2) return false;
        if (PlaceholderSerials.Contains(value)) return false;
        // 全由同一個填充字元組成的序號（不分大小寫）視為無效。
        var first = char.ToUpperInvariant(value[0]);
        // Examples: "00", "FFFFFFFF", "xxxx" and "----" are rejected. "AAAA" and "1111" are kept
        // because their fill character is not in the set. Single characters were already rejected
        // by the length check.
        if (value.All(character => char.ToUpperInvariant(character) == first) &&
            first is '*' or '-' or '0' or '?' or 'F' or 'X')
            return false;
        return true;
    }

    /// <summary>
    /// 由硬體快照建立已排序、以 ScreenKey 唯一識別的螢幕清單。
    /// </summary>
    public static IReadOnlyList<ScreenInfo> BuildScreens(DisplayHardwareSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Monitors.Count == 0) return []; // 沒有螢幕時回傳空清單。

        // Minimal EDID lookup (by monitor instance name)
        var edidByInstanceName = new Dictionary<string, EdidMonitorIdentity>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first identity when two normalized instance names match. Blank names
        // are skipped, so they can never match a monitor.
        foreach (var identity in snapshot.EdidIdentities)
        {
            var normalizedInstance = NormalizeWmiInstanceName(identity.InstanceName);
            if (!string.IsNullOrEmpty(normalizedInstance)) edidByInstanceName.TryAdd(normalizedInstance, identity);
        }

        // Pass 1 — 計算每台螢幕的基礎 Key，並統計重複次數。
        var enriched = new List<(RawMonitorData Monitor, EdidMonitorIdentity? Edid, string NormalizedPnp, string BaseKey)>(snapshot.Monitors.Count);
        var baseKeyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var monitor in snapshot.Monitors)
        {
            var normalizedPnp = NormalizePnpDeviceId(monitor.DeviceId);
            EdidMonitorIdentity? edid = null;
            // EDID is looked up only for monitors with a PnP path. The normalized PnP path must
            // equal the normalized WMI instance name exactly, ignoring case.
            if (!string.IsNullOrEmpty(normalizedPnp)) edidByInstanceName.TryGetValue(normalizedPnp, out edid);
            var baseKey = ComputeBaseKey(monitor, edid, normalizedPnp);
            baseKeyCounts[baseKey] = baseKeyCounts.TryGetValue(baseKey, out var count) ? count + 1 : 1;
            enriched.Add((monitor, edid, normalizedPnp, baseKey));
        }

        // Pass 2 — 消除重複 Key 並建立 ScreenInfo。
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var screens = new List<ScreenInfo>(enriched.Count);
        foreach (var (monitor, edid, normalizedPnp, baseKey) in enriched)
        {
            var screenKey = baseKey;
            // 基礎 Key 重複時，以 PnP 路徑（無則 DeviceName）的短雜湊作為區分尾碼。
            if (baseKeyCounts[baseKey] > 1)
            {
                var collisionSource = !string.IsNullOrEmpty(normalizedPnp) ? normalizedPnp : monitor.DeviceName;
                screenKey = $"{baseKey}#{ComputeShortHash(collisionSource)}";
            }
            // Belt-and-suspenders against any residual collision: suffix -2/-3/... so every screenKey stays unique.
            if (!usedKeys.Add(screenKey))
            {
                var suffix = 2;
                while (!usedKeys.Add($"{screenKey}-{suffix}")) suffix++;
                screenKey = $"{screenKey}-{suffix}";
            }

            var friendly = ResolveFriendlyName(monitor, edid);
            // A zero DPI from the snapshot is reported as 96, which is 100% scaling.
            var dpiX = monitor.DpiX > 0 ? monitor.DpiX : ScreenInfo.StandardDpi;
            var dpiY = monitor.DpiY > 0 ? monitor.DpiY : ScreenInfo.StandardDpi;

            screens.Add(new ScreenInfo
            {
                ScreenKey = screenKey,
                DisplayIndex = 0, // Final 1-based order assigned after sorting
                DeviceName = monitor.DeviceName,
                DeviceId = monitor.DeviceId,
                FriendlyName = friendly,
                ManufacturerCode = CleanOptional(edid?.ManufacturerCode),
                ProductCode = CleanOptional(edid?.ProductCode),
                SerialNumber = IsMeaningfulSerial(edid?.SerialNumber) ? edid!.SerialNumber!.Trim() : null,
                MonitorHandle = monitor.MonitorHandle,
                IsPrimary = monitor.IsPrimary,
                Bounds = monitor.Bounds,
                WorkArea = monitor.WorkArea,
                DpiX = dpiX,
                DpiY = dpiY,
            });
        }

        // Pass 3 — 依 X → Y → ScreenKey 排序，指派 1 起算的 DisplayIndex。
        screens.Sort((a, b) =>
        {
            // Leftmost first, then topmost. A monitor at Left -1920 gets index 1 even when the
            // primary starts at 0. The final ScreenKey tie-break makes the order deterministic,
            // because List.Sort is not stable.
            var byX = a.Bounds.Left.CompareTo(b.Bounds.Left);
            if (byX != 0) return byX;
            var byY = a.Bounds.Top.CompareTo(b.Bounds.Top);
            if (byY != 0) return byY;
            return StringComparer.OrdinalIgnoreCase.Compare(a.ScreenKey, b.ScreenKey);
        });

        var normalized = new List<ScreenInfo>(screens.Count);
        for (var i = 0; i < screens.Count; i++)
            normalized.Add(screens[i] with { DisplayIndex = i + 1 });
        return normalized;
    }

    // ---------- Private helpers ----------

    /// <summary>
    /// Base key = EDID (with a meaningful serial) &gt; PnP hardware identifier &gt; GDI DeviceName (fallback).
    /// </summary>
    private static string ComputeBaseKey(RawMonitorData monitor, EdidMonitorIdentity? edid, string normalizedPnp)
    {
        // An EDID key needs a meaningful serial. Without one, the monitor falls to its PnP path
        // even if manufacturer and product codes are known.
        if (edid != null && IsMeaningfulSerial(edid.SerialNumber))
        {
            var mfg = SanitizeKeyToken(edid.ManufacturerCode, "UNK");
            var product = SanitizeKeyToken(edid.ProductCode, "0000");
            var serial = SanitizeKeyToken(edid.SerialNumber, "SN");
            // Example: "DEL", "a12f" and "1A2B-3C4D" give EDID:DEL-A12F-1A2B3C4D, because the
            // sanitizer drops the hyphen and uppercases.
            return $"EDID:{mfg}-{product}-{serial}";
        }

        if (!string.IsNullOrEmpty(normalizedPnp)) return "PNP:" + normalizedPnp;

        // Several monitors with blank names all get GDI:UNKNOWN and are told apart only by the
        // collision handling in pass 2.
        var displayName = string.IsNullOrWhiteSpace(monitor.DeviceName) ? "UNKNOWN" : monitor.DeviceName.Trim().ToUpperInvariant();
        return "GDI:" + displayName;
    }

    /// <summary>
    /// Friendly name preference: EDID UserFriendlyName &gt; EDID manufacturer + product code &gt;
    /// GDI device string &gt; GDI device name &gt; <c>Display</c>; never returns an empty name.
    /// </summary>
    private static string ResolveFriendlyName(RawMonitorData monitor, EdidMonitorIdentity? edid)
    {
        var userFriendly = CleanOptional(edid?.UserFriendlyName);
        if (!string.IsNullOrEmpty(userFriendly)) return userFriendly;

        var mfg = CleanOptional(edid?.ManufacturerCode);
        var product = CleanOptional(edid?.ProductCode);
        // Manufacturer and product are used only as a pair; one without the other falls through to
        // the GDI device string.
        if (!string.IsNullOrEmpty(mfg) && !string.IsNullOrEmpty(product)) return $"{mfg} {product}";
        
        var deviceString = CleanOptional(monitor.DeviceString);
        if (!string.IsNullOrEmpty(deviceString)) return deviceString;

        if (!string.IsNullOrWhiteSpace(monitor.DeviceName)) return monitor.DeviceName.Trim();
        return "Display";
    }

    /// <summary>
    /// Produce a key token: keeps letters, digits, <c>.</c> and <c>_</c>, uppercased;
    /// returns the fallback when the input is blank or nothing remains.
    /// </summary>
    private static string SanitizeKeyToken(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var builder = new System.Text.StringBuilder(raw.Length);
        var value = raw.Trim();
        foreach (var character in value)
        {
            // '-' is dropped so that a token can never contain the separator of the EDID key.
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            if (char.IsLetterOrDigit(character) || character == '.' || character == '_') builder.Append(char.ToUpperInvariant(character));
        }
        return builder.Length > 0 ? builder.ToString() : fallback;
    }

    private static string? CleanOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Deterministic four-byte SHA256 prefix (8 upper-case hex chars) of the upper-cased input.
    /// </summary>
    private static string ComputeShortHash(string input)
    {
        // Uppercasing first means DeviceName inputs that differ only in case give the same suffix.
        var bytes = System.Text.Encoding.UTF8.GetBytes(input.ToUpperInvariant());
        var hash = SHA256.HashData(bytes);
        // Four bytes give eight uppercase hex characters. Only 32 bits of the hash are kept, so
        // the -2/-3 loop above still handles equal suffixes.
        return Convert.ToHexString(hash.AsSpan(0, 4));
    }
}
