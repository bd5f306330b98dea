/*
 * Outcomes of checking a serial or licence file; CreateFree stores one in a Free state, and Valid,
 * being zero, is the default.
 */
namespace SyveTor.Core.Licensing;

public enum LicenseValidationStatus
{
    Valid = 0,
    MissingLicense,
    InvalidLicenseFile,
    SignatureInvalid,
    SerialInvalidFormat,
    SerialMachineMismatch,
    SerialDeviceBindingRequired,
    SerialAlreadyActivated,
    SerialExpired,
    ActivationLimitReached,
    ActivationServiceUnavailable,
    OnlineVerificationRequired,
    ReplacementConfirmationRequired,
    ClockTampered,
}
