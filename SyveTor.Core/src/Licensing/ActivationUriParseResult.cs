/*
 * Holds the outcome of parsing an activation URI: a status plus optional serial key and error
 * text, with two derived checks.
 */
namespace SyveTor.Core.Licensing;

public sealed record ActivationUriParseResult(
    ActivationUriParseStatus Status,
    string? SerialKey = null,
    string? ErrorDetail = null)
{
    public bool IsProtocolUri => Status != ActivationUriParseStatus.NotProtocolUri;

    public bool IsValidActivate => Status == ActivationUriParseStatus.ValidActivate
        && !string.IsNullOrWhiteSpace(SerialKey);
}
