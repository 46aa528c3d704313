using System.Text;

namespace Click2Dial.Core.Dialing;

/// <summary>
/// Turns a string such as a tel: link into a number the phone system can dial directly.
/// </summary>
/// <remarks>
/// <para>
/// The phone system dials the number exactly as given and cannot tell whether it is
/// dialling internally or outside, so this adds the outside-line prefix itself. Punctuation
/// is removed because the phone system dials only digits; anything else is refused.
/// </para>
/// <para>Pure logic with no I/O.</para>
/// </remarks>
public static class PhoneNumber
{
    /// <summary>
    /// Digits only after removing a scheme and punctuation. The limit stops a pasted essay
    /// being dialled.
    /// </summary>
    private const int MaxDigits = 32;

    /// <summary>
    /// Normalise a number, returning false when nothing dialable remains.
    /// </summary>
    /// <param name="input">The text to normalise, optionally with a tel:/callto:/sip: scheme.</param>
    /// <param name="plan">How the target system formats numbers.</param>
    /// <param name="number">The number the target system should dial.</param>
    public static bool TryNormalise(string? input, DialPlan plan, out string number)
    {
        number = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        // Only the first scheme that matches is removed, ignoring case. "tel:+441234" becomes
        // "+441234".
        var text = StripScheme(input.Trim());

        // Anything after ';' or '?' is a parameter, not part of the number.
        var cut = text.IndexOfAny([';', '?']);
        if (cut >= 0)
        {
            // "+441234;ext=5" keeps "+441234".
            text = text[..cut];
        }

        try
        {
            // Links can arrive percent-encoded.
            text = Uri.UnescapeDataString(text);
        }
        catch (UriFormatException)
        {
            return false;
        }

        // Drop a bracketed national trunk, as in +44 (0)20..., which would otherwise be
        // dialled as well.
        text = text.Replace("(0)", "", StringComparison.Ordinal);

        // The bracketed trunk has already been removed, so "+44 (0)20 7946" yields "+44207946".
        var digits = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsAsciiDigit(ch) || ch == '#' || ch == '*')
            {
                digits.Append(ch);
            }
            else if (ch == '+')
            {
                // A sign anywhere but the start is malformed rather than punctuation.
                if (digits.Length != 0)
                {
                    return false;
                }
                digits.Append(ch);
            }
            else if (ch is ' ' or '(' or ')' or '-' or '.' or '/' || char.IsWhiteSpace(ch))
            {
                // Punctuation and whitespace are dropped.
            }
            else
            {
                return false;
            }
        }

        var cleaned = digits.ToString();
        // One place beyond MaxDigits allows for the leading '+'. Codes made only of '#' and '*'
        // are refused.
        if (cleaned.Count(char.IsAsciiDigit) == 0 || cleaned.Length > MaxDigits + 1 || cleaned == "+")
        {
            return false;
        }

        if (cleaned.StartsWith('+') && plan.ConvertInternational)
        {
            var withoutSign = cleaned[1..];
            // With the default plan, "+442079460000" becomes "02079460000" and "+33123456" becomes
            // "0033123456".
            cleaned = plan.HomeCountryCode.Length > 0
                      && withoutSign.StartsWith(plan.HomeCountryCode, StringComparison.Ordinal)
                ? plan.NationalPrefix + withoutSign[plan.HomeCountryCode.Length..]
                : plan.InternationalPrefix + withoutSign;
        }

        // The outside prefix never applies to an extension, nor to a code starting with
        // # or *, whatever its length.
        number = cleaned.Length <= plan.ExtensionMaxLength || cleaned[0] is '#' or '*'
            ? cleaned
            : plan.OutsideLinePrefix + cleaned;
        // The length test runs after conversion. With the prefix "9", "1234" stays as it is and
        // "02079460000" becomes "902079460000".
        return true;
    }

    /// <summary>
    /// Format a number for a person to read.
    /// </summary>
    public static string Format(string number)
    {
        // UK layout: 07 and most 0 numbers as 5+6 digits, 02 numbers as 3+4+4.
        if (number.Length == 11 && number.StartsWith("07", StringComparison.Ordinal))
        {
            // "07700900123" becomes "07700 900123". Any length other than 11 is returned
            // unchanged.
            return $"{number[..5]} {number[5..]}";
        }
        if (number.Length == 11 && number.StartsWith("02", StringComparison.Ordinal))
        {
            // "02079460000" becomes "020 7946 0000".
            return $"{number[..3]} {number[3..7]} {number[7..]}";
        }
        if (number.Length == 11 && number.StartsWith('0'))
        {
            return $"{number[..5]} {number[5..]}";
        }
        return number;
    }

    private static string StripScheme(string text)
    {
        foreach (var scheme in new[] { "tel:", "callto:", "sip:" })
        {
            if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                text = text[scheme.Length..];
                break;
            }
        }
        // Some callers end up with numbers wrapped in path slashes.
        return text.TrimStart('/').TrimEnd('/');
    }
}
