namespace SyveTor.Core.Display;

/// <summary>
/// 像素級的矩形區域 —— 用來代表顯示器的實體邊界（Bounds）與可用工作區（WorkArea）。
/// 設計成不可變、可比較的 readonly record struct，可直接用於 LINQ 與字典鍵值。
/// </summary>
/// <param name="Left">區域左側像素座標（可為負數，因為虛擬桌面可能從主螢幕的左方/上方延伸）。</param>
/// <param name="Top">區域上方像素座標（可為負數）。</param>
/// <param name="Width">區域寬度（像素），為非負數。</param>
/// <param name="Height">區域高度（像素），為非負數。</param>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    /// <summary>區域右側像素座標（不含此像素本身，即右開區間）。</summary>
    public int Right => Left + Width;

    /// <summary>區域下方像素座標（不含此像素本身，即下開區間）。</summary>
    public int Bottom => Top + Height;

    /// <summary>區域是否為空（寬度或高度為 0 以下）。</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>以左上角與右下角座標（右/下為開區間，同 WinForms Rectangle）建立 PixelRect；負的寬高會截為 0。</summary>
    public static PixelRect FromLtrb(int left, int top, int right, int bottom) =>
        new(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
}
