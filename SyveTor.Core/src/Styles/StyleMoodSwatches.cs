namespace SyveTor.Core.Styles;

/// <summary>Three representative swatches of a style's grading for instant visual preview in the browser.</summary>
public readonly record struct StyleMoodSwatches(string ShadowHex, string MidtoneHex, string HighlightHex);
