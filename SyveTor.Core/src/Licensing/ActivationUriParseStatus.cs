namespace SyveTor.Core.Licensing;

public enum ActivationUriParseStatus
{
    NotProtocolUri = 0,
    ValidActivate,
    InvalidFormat,
    UnsupportedAction,
    MissingKey,
    TooLong,
}
