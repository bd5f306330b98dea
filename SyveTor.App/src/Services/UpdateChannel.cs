/*
 * Distribution channels an install may come from: direct, MSIX or Steam.
 */
namespace SyveTor.App.Services;

public enum UpdateChannel
{
    Direct,
    Msix,
    Steam,
}
