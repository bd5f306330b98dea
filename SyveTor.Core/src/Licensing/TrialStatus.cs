/*
 * Trial phases; NotStarted is zero, and ClockTampered ends a trial early.
 */
namespace SyveTor.Core.Licensing;

public enum TrialStatus
{
    NotStarted = 0,
    Active,
    Expired,
    ClockTampered,
}
