/*
 * Ranks licence levels; LicenseState counts every tier but Free as Pro.
 */
namespace SyveTor.Core.Licensing;

public enum LicenseTier
{
    Free = 0,
    Pro = 1,
    Commercial = 2,
}
