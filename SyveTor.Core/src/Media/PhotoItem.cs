namespace SyveTor.Core.Media;

/// <summary>
/// 代表本地文件系统中的单张照片。
/// </summary>
public sealed record PhotoItem
{
    /// <summary>
    /// 照片在文件系统中的完整绝对路径。
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// 照片的基础文件名（包含扩展名）。
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// 照片的 EXIF 及拍摄信息。
    /// </summary>
    public PhotoMetadata? Metadata { get; init; }
}
