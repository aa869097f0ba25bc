/*
 * Works out the limits on a DID's modify text and applies them. A definition's own ModifyLength,
 * ModifyPattern and ModifyUpperCase take precedence; otherwise defaults come from its data type.
 * Filter applies them in a fixed order: upper-case, strip disallowed characters, then cut to
 * length.
 */
using System;
using System.Text.RegularExpressions;

namespace BrileTia.Pages.diagnosticgateway;

public static class DidModifyRules
{
    public static int ResolveLength(DidView.DidDefinition definition)
    {
        if (definition.ModifyLength > 0)
        {
            return definition.ModifyLength;
        }

        // Defaults fit the widest text of each type, e.g. UInt32 4294967295 is 10 characters and
        // Int32 -2147483648 is 11. HEX allows two digits per byte plus separating spaces, so
        // Length 4 gives 11 for "12 34 56 78". 0 means no limit.
        return definition.Type switch
        {
            DidView.DataType.UInt8 => 3,
            DidView.DataType.UInt16 => 5,
            DidView.DataType.UInt32 => 10,
            DidView.DataType.Int8 => 4,
            DidView.DataType.Int16 => 6,
            DidView.DataType.Int32 => 11,
            DidView.DataType.Float32 => 16,
            DidView.DataType.HEX => definition.Length > 0 ? definition.Length * 3 - 1 : 0,
            DidView.DataType.ASCII => definition.Length > 0 ? definition.Length : 0,
            _ => definition.Length > 0 ? definition.Length : 0,
        };
    }

    public static string ResolvePattern(DidView.DidDefinition definition)
    {
        if (!string.IsNullOrWhiteSpace(definition.ModifyPattern))
        {
            return definition.ModifyPattern;
        }

        // Returns only the inside of a character class, which Strip wraps as [^...]. The fallback
        // allows printable ASCII from space to tilde.
        return definition.Type switch
        {
            DidView.DataType.HEX => "0-9A-Fa-f ",
            DidView.DataType.UInt8 => "0-9",
            DidView.DataType.UInt16 => "0-9",
            DidView.DataType.UInt32 => "0-9",
            DidView.DataType.Int8 => "0-9\\-",
            DidView.DataType.Int16 => "0-9\\-",
            DidView.DataType.Int32 => "0-9\\-",
            DidView.DataType.Float32 => "0-9\\.\\-",
            _ => "\\x20-\\x7E",
        };
    }

    public static bool ResolveUpperCase(DidView.DidDefinition definition)
    {
        return definition.ModifyUpperCase || definition.Type == DidView.DataType.HEX;
    }

    public static string Filter(DidView.DidDefinition definition, string value)
    {
        var result = value ?? "";
        if (ResolveUpperCase(definition))
        {
            result = result.ToUpperInvariant();
        }

        // Upper-casing runs first so that a pattern allowing only upper-case letters still keeps
        // lower-case input. For UInt8, "12a34" strips to "1234" and is then cut to "123".
        result = Strip(result, ResolvePattern(definition));

        var maxLength = ResolveLength(definition);
        if (maxLength > 0 && result.Length > maxLength)
        {
            result = result.Substring(0, maxLength);
        }

        return result;
    }

    private static string Strip(string text, string pattern)
    {
        if (pattern.Length == 0)
        {
            return text;
        }

        // A custom pattern that is not a valid class makes Regex throw ArgumentException, and the
        // text is then returned unfiltered.
        try
        {
            return Regex.Replace(text, $"[^{pattern}]", "");
        }
        catch (ArgumentException)
        {
            return text;
        }
    }
}
