/*
 * Determines which update channel the running install belongs to.
 */
namespace SyveTor.App.Services;

public interface IUpdateChannelDetector
{
    UpdateChannel Detect();
}
