using System.Text;
namespace SyveTor.Core.Licensing;
/// <summary>
/// Stable constants for the <c>syvetor://</c> activation URI scheme.
/// </summary>
public static class ActivationUriProtocol
{
    /// <summary>URI scheme used by SyveTor activation deep links (RFC 3986 case-insensitive match).</summary>
    public const string Scheme = "syvetor";

    /// <summary>Activate action segment: <c>syvetor://activate?key=…</c>.</summary>
    public const string ActivateAction = "activate";

    /// <summary>Query parameter name carrying the serial key payload.</summary>
    public const string KeyQueryParameter = "key";

    /// <summary>Pro edition token for checkout URLs.</summary>
    public const string ProEdition = "pro";

    /// <summary>Commercial edition token for checkout URLs.</summary>
    public const string CommercialEdition = "commercial";

    /// <summary>Maximum total activation URI length in characters.</summary>
    public const int MaxUriLength = 8192;

    /// <summary>Maximum decoded serial key length after URI percent-decoding.</summary>
    public const int MaxSerialKeyLength = 4096;

    /// <summary>True when <paramref name="rawInput"/> looks like a SyveTor activation deep link.</summary>
    public static bool IsSyveTorProtocolUri(string? rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
            return false;

        // Trimming first lets leading or trailing whitespace pass; only the scheme followed by a
        // colon is required, so "syvetor:x" matches even without slashes.
        ReadOnlySpan<char> trimmed = rawInput.Trim().AsSpan();
        return trimmed.StartsWith("syvetor:".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parses a raw activation URI with safety guards; never throws.</summary>
    public static ActivationUriParseResult Parse(string? rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.NotProtocolUri,
                null,
                null);
        }

        // All later length, character and escape checks apply to the trimmed text, not the raw
        // argument.
        string input = rawInput.Trim();
        if (!input.StartsWith("syvetor:", StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.NotProtocolUri,
                null,
                null);
        }

        // Length is checked before any scanning or Uri parsing, so an input of 8193 characters is
        // rejected as TooLong after a single compare.
        if (input.Length > MaxUriLength)
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.TooLong,
                null,
                $"Protocol URI exceeds the maximum length of {MaxUriLength} characters.");
        }

        // This scan sees only literal characters; an escaped control such as %0A passes here and
        // is caught after decoding further down.
        if (ContainsControlCharacter(input))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.InvalidFormat,
                null,
                "Protocol URI contains disallowed control characters.");
        }

        // Everything after the first '?' counts as query here, including any fragment, so a stray
        // '%' there also yields InvalidFormat.
        int queryStart = input.IndexOf('?');
        if (queryStart >= 0)
        {
            string queryRaw = input[(queryStart + 1)..];
            if (HasInvalidPercentEncoding(queryRaw))
            {
                return new ActivationUriParseResult(
                    ActivationUriParseStatus.InvalidFormat,
                    null,
                    "Protocol URI query contains invalid percent-encoding.");
            }
        }

        if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.InvalidFormat,
                null,
                "Malformed syvetor:// URI.");
        }

        string action = !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : uri.AbsolutePath.Trim('/');

        if (!string.Equals(action, ActivateAction, StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.UnsupportedAction,
                null,
                $"Unsupported syvetor:// action '{action}'.");
        }

        // Only the first pair whose name matches case-insensitively is used, and later duplicates
        // are ignored; "key" without '=' or with a blank value gives MissingKey.
        string? rawKey = TryGetQueryParameter(uri.Query, KeyQueryParameter);
        if (string.IsNullOrWhiteSpace(rawKey))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.MissingKey,
                null,
                "Activation URI is missing a non-empty 'key' parameter.");
        }

        // The extracted value is checked again on its own; the catch below covers any escape that
        // UnescapeDataString still rejects.
        if (HasInvalidPercentEncoding(rawKey))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.InvalidFormat,
                null,
                "Activation key query parameter contains invalid percent-encoding.");
        }

        string decodedKey;
        try
        {
            decodedKey = Uri.UnescapeDataString(rawKey);
        }
        catch (UriFormatException)
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.InvalidFormat,
                null,
                "Activation key query parameter contains invalid percent-encoding.");
        }

        // Decoding can produce control characters, for example "%0A" becoming a line feed, so the
        // check is repeated on the decoded key.
        if (ContainsControlCharacter(decodedKey))
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.InvalidFormat,
                null,
                "Activation key contains disallowed control characters.");
        }

        // Normalisation can shrink a non-empty key to nothing, so emptiness is tested again; the
        // length limit applies to the normalised key, not to the decoded text.
        string normalizedKey = SerialKeyCodec.NormalizeSerialInput(decodedKey);
        if (normalizedKey.Length == 0)
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.MissingKey,
                null,
                "Activation key is empty after normalization.");
        }

        if (normalizedKey.Length > MaxSerialKeyLength)
        {
            return new ActivationUriParseResult(
                ActivationUriParseStatus.TooLong,
                null,
                $"Activation key exceeds the maximum length of {MaxSerialKeyLength} characters.");
        }

        return new ActivationUriParseResult(
            ActivationUriParseStatus.ValidActivate,
            normalizedKey,
            null);
    }

    /// <summary>Builds <c>syvetor://activate?key=…</c> with percent-encoded serial payload.</summary>
    public static string BuildActivateUri(string serialKey)
    {
        // Unlike Parse, blank input throws here instead of returning a status.
        ArgumentException.ThrowIfNullOrWhiteSpace(serialKey);
        string normalized = SerialKeyCodec.NormalizeSerialInput(serialKey);
        string escaped = Uri.EscapeDataString(normalized);
        return $"{Scheme}://{ActivateAction}?{KeyQueryParameter}={escaped}";
    }

    /// <summary>
    /// Build a fully-qualified checkout URL from the configured base,
    /// optionally splicing in an edition hint and a locale. Preserves any
    /// fragment / query already present on the base URL. Returns an empty
    /// string when the base is empty, and the trimmed base unchanged when it
    /// is not an HTTP(S) URL.
    /// </summary>
    public static string BuildCheckoutUrl(string? baseUrl, string edition = ProEdition, string? locale = null)
    {
        // Blank input returns an empty string. An unparseable or non-HTTP(S) base is returned
        // trimmed, with no pairs added.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        string trimmed = baseUrl.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps
                && parsed.Scheme != Uri.UriSchemeHttp))
        {
            return trimmed;
        }

        // Split off any fragment so we can attach query before it.
        int hashIndex = trimmed.IndexOf('#');
        // The fragment keeps its '#' and is appended after the new pairs, so the query stays ahead
        // of it.
        string fragment = hashIndex >= 0 ? trimmed[hashIndex..] : string.Empty;
        string head = hashIndex >= 0 ? trimmed[..hashIndex] : trimmed;

        List<string> pairs = new(2);
        // Edition is lowercased and escaped, and a null or blank edition omits the pair. Locale is
        // only trimmed, so its case is kept.
        string normalizedEdition = (edition ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedEdition.Length > 0)
        {
            pairs.Add("edition=" + Uri.EscapeDataString(normalizedEdition));
        }
        string normalizedLocale = (locale ?? string.Empty).Trim();
        if (normalizedLocale.Length > 0)
        {
            pairs.Add("lang=" + Uri.EscapeDataString(normalizedLocale));
        }

        // With neither pair present the trimmed base comes back unchanged.
        if (pairs.Count == 0)
        {
            return trimmed;
        }

        char separator = head.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        StringBuilder sb = new(head.Length + fragment.Length + 64);
        sb.Append(head);
        if (!head.EndsWith('?') && !head.EndsWith('&'))
        {
            sb.Append(separator);
        }
        for (int i = 0; i < pairs.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('&');
            }
            sb.Append(pairs[i]);
        }
        sb.Append(fragment);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the value of the first matching name still percent-encoded, or null when the query
    /// is empty or has no match; the caller decodes it.
    /// </summary>
    private static string? TryGetQueryParameter(string? query, string targetName)
    {
        if (string.IsNullOrEmpty(query))
        {
            return null;
        }

        ReadOnlySpan<char> span = query.AsSpan();
        // Uri.Query includes its leading '?', which would otherwise become part of the first name.
        if (span[0] == '?')
        {
            span = span[1..];
        }

        while (!span.IsEmpty)
        {
            int ampIndex = span.IndexOf('&');
            ReadOnlySpan<char> pair = ampIndex >= 0 ? span[..ampIndex] : span;
            span = ampIndex >= 0 ? span[(ampIndex + 1)..] : ReadOnlySpan<char>.Empty;

            // Empty segments from "&&" or a trailing '&' are skipped.
            if (pair.IsEmpty)
            {
                continue;
            }

            int eqIndex = pair.IndexOf('=');
            ReadOnlySpan<char> nameSpan = eqIndex >= 0 ? pair[..eqIndex] : pair;
            ReadOnlySpan<char> valueSpan = eqIndex >= 0 ? pair[(eqIndex + 1)..] : ReadOnlySpan<char>.Empty;

            if (nameSpan.Equals(targetName.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return valueSpan.ToString();
            }
        }

        return null;
    }

    private static bool HasInvalidPercentEncoding(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '%')
            {
                continue;
            }

            // A '%' needs two hex digits after it: "a%2" fails because i + 2 reaches the length,
            // while "%41" passes and the loop skips both digits.
            if (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2]))
            {
                return true;
            }

            i += 2;
        }

        return false;
    }

    private static bool ContainsControlCharacter(string value)
    {
        foreach (char ch in value)
        {
            // char.IsControl covers the C0 range, DEL and the C1 range, so tabs and line breaks
            // are rejected as well.
            if (char.IsControl(ch))
            {
                return true;
            }
        }

        return false;
    }
}
