/*
 * Turns a Windows screensaver command line into a launch mode plus optional parent window handles
 * and an activation protocol URI. Parse scans the arguments in order: it remembers the first
 * protocol URI, lets the first /p, /c or bare /s switch decide the mode and return at once, and
 * skips anything else. Handles are read by TryParseWindowHandle, either inline after the switch
 * letter or from the next argument. Without a deciding switch, a remembered URI gives Normal mode;
 * otherwise the mode depends on whether the executable path ends in .scr.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyveTor.App.Core;

public sealed record ScreensaverLaunchArguments(
    AppLaunchMode Mode,
    nint PreviewParentHandle = default,
    nint ConfigParentHandle = default,
    bool IsValid = true,
    string? ProtocolUri = null) {
    public static ScreensaverLaunchArguments Parse(IReadOnlyList<string> args, string? executablePath = null) {
        // With no deciding switch, an executable ending in .scr starts full screen; the comparison
        // ignores case, so Saver.SCR also matches.
        bool isScrExec = !string.IsNullOrWhiteSpace(executablePath) && 
                         string.Equals(Path.GetExtension(executablePath.Trim()), ".scr", StringComparison.OrdinalIgnoreCase);

        if (args is null || args.Count == 0) {
            return new ScreensaverLaunchArguments(isScrExec ? AppLaunchMode.ScreensaverFullscreen : AppLaunchMode.Normal);
        }

        string? protocolUri = null;
        for (int i = 0; i < args.Count; i++) {
            var rawArg = args[i];
            if (string.IsNullOrWhiteSpace(rawArg)) {
                continue;
            }

            var argument = rawArg.Trim();
            // Only the first matching URI is kept; later ones are examined as ordinary arguments.
            if (protocolUri is null && SyveTor.Core.Licensing.ActivationUriProtocol.IsSyveTorProtocolUri(argument)) {
                protocolUri = argument;
                continue;
            }

            // Win32 screensaver flags use a leading '/' or '-' and at least two characters.
            if (argument.Length < 2 || (argument[0] != '/' && argument[0] != '-')) {
                continue;
            }

            string body = argument.Substring(1);
            char switchChar = char.ToLowerInvariant(body[0]);
            // For example "/p:1234" gives body "p:1234", switch 'p' and inline value "1234".
            string? inlineValue = ExtractInlineValue(body);

            switch (switchChar) {
                case 'p': {
                    if (body.Length != 1 && inlineValue is null) {
                        continue;
                    }

                    // An empty inline value, as in "/p:", falls back to the next argument, and
                    // with none left the null handle makes the result invalid; "/p" followed by
                    // "0x3039" gives preview parent 12345.
                    string rawHandle = !string.IsNullOrWhiteSpace(inlineValue)
                        ? inlineValue
                        : i + 1 < args.Count ? args[i + 1] : null!;
                    bool valid = TryParseWindowHandle(rawHandle, out var previewParent);
                    // Preview returns at once with IsValid taken from the handle parse and drops
                    // any protocol URI found earlier.
                    return new ScreensaverLaunchArguments(
                        AppLaunchMode.Preview,
                        PreviewParentHandle: previewParent,
                        ConfigParentHandle: default,
                        IsValid: valid,
                        ProtocolUri: null);
                }

                case 'c': {
                    if (body.Length != 1 && inlineValue is null) {
                        continue;
                    }

                    // The config parent is optional: a missing or unparsable handle leaves zero
                    // and the result stays valid, unlike preview.
                    nint configParent = default;

                    if (!string.IsNullOrWhiteSpace(inlineValue)) {
                        TryParseWindowHandle(inlineValue, out configParent);
                    } else if (i + 1 < args.Count && TryParseWindowHandle(args[i + 1], out var nextVal)) {
                        configParent = nextVal;
                    }

                    // Configure keeps a protocol URI only if it came before the /c switch, since
                    // parsing stops here.
                    return new ScreensaverLaunchArguments(
                        AppLaunchMode.Configure,
                        PreviewParentHandle: default,
                        ConfigParentHandle: configParent,
                        IsValid: true,
                        ProtocolUri: protocolUri);
                }

                // Only a bare "/s" or "-s" counts; "/save" and any unknown switch are ignored and
                // scanning continues.
                case 's' when body.Length == 1:
                    return new ScreensaverLaunchArguments(AppLaunchMode.ScreensaverFullscreen, IsValid: true, ProtocolUri: null);
            }
        }

        if (protocolUri is not null) {
            // A protocol URI takes precedence over the .scr default, so this path opens Normal
            // mode even for a .scr executable.
            return new ScreensaverLaunchArguments(AppLaunchMode.Normal, ProtocolUri: protocolUri);
        }

        return new ScreensaverLaunchArguments(isScrExec ? AppLaunchMode.ScreensaverFullscreen : AppLaunchMode.Normal);
    }

    /// <summary>
    /// Parses decimal/hex HWND-style strings from Windows screensaver command lines.
    /// Accepts plain decimal (e.g. "12345"), hexadecimal with a 0x prefix (e.g. "0x3039"),
    /// and values wrapped in surrounding quotes.
    /// </summary>
    public static bool TryParseWindowHandle(string? raw, out nint handle) {
        handle = default;
        if (string.IsNullOrWhiteSpace(raw)) {
            return false;
        }

        // Strip surrounding whitespace and quotes
        var trimmed = raw.Trim().Trim('"');
        if (trimmed.Length == 0) {
            return false;
        }

        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
            var hexBody = trimmed[2..];
            if (hexBody.Length > 0 &&
                ulong.TryParse(hexBody, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexValue) &&
                hexValue != 0UL) {
                handle = (nint)hexValue;
                return handle != nint.Zero;
            }
            return false;
        }

        // Plain numbers try unsigned first so values above long.MaxValue still parse; negatives
        // such as "-1" fail there and reach the signed parse, giving handle -1.
        if (ulong.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsignedValue) &&
            unsignedValue != 0UL) {
            handle = (nint)unsignedValue;
            // Checked after the cast because, in the default unchecked context, narrowing to a
            // 32-bit nint can drop every set bit, as 4294967296 becomes 0.
            return handle != nint.Zero;
        }

        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signedValue) &&
            signedValue != 0L) {
            handle = (nint)signedValue;
            return handle != nint.Zero;
        }

        return false;
    }

    /// <summary>
    /// Returns what follows the switch letter, minus one ':' or '=' separator: "c:0123" and "c0123"
    /// both give "0123", "c:" gives an empty string, and a lone "c" gives null.
    /// </summary>
    private static string? ExtractInlineValue(string body) {
        if (body.Length <= 1) {
            return null;
        }

        // Support colon-mapped or equals-mapped parameters e.g. "/c:0123" or "/p=0123".
        if (body[1] is ':' or '=') {
            return body[2..];
        }

        return body[1..];
    }
}
