/*
 * Checks PhoneNumber.TryNormalise, which turns links and typed text into a dialable number under a
 * DialPlan. It strips schemes, punctuation, URI parameters and escapes. By default it turns "+"
 * country codes into national or 00 form, and it can add an outside-line prefix. It also checks
 * PhoneNumber.Format, which spaces out UK numbers.
 */
using Click2Dial.Core.Dialing;

namespace Click2Dial.Core.Tests;

public class PhoneNumberTests
{
    private static readonly DialPlan Default = new();
    /// <summary>
    /// With the extension length this plan uses, five digits are treated as an extension and six
    /// digits get the 9 prefix.
    /// </summary>
    private static readonly DialPlan WithNine = new() { OutsideLinePrefix = "9" };

    /// <summary>
    /// In these cases "+44 (0)20" loses the bracketed 0 and becomes a leading 0, "+33" becomes
    /// "0033", and ";ext=5", "?call=1" and "%20" are dropped or decoded.
    /// </summary>
    [Theory]
    [InlineData("tel:+44 (0)20 7946 0000", "02079460000")]
    [InlineData("CALLTO:+33123456", "0033123456")]
    [InlineData("sip:201", "201")]
    [InlineData("tel:+442079460000;ext=5", "02079460000")]
    [InlineData("tel:020%207946-0000?call=1", "02079460000")]
    [InlineData("//01632.960000/", "01632960000")]
    public void Normalise_cleans_links_with_the_default_plan(string input, string expected)
    {
        Assert.True(PhoneNumber.TryNormalise(input, Default, out var number));
        Assert.Equal(expected, number);
    }

    [Theory]
    [InlineData("12345", "12345")]
    [InlineData("123456", "9123456")]
    [InlineData("+442079460000", "902079460000")]
    [InlineData("*72", "*72")]
    [InlineData("#31#02079460000", "#31#02079460000")]
    public void Outside_line_prefix_skips_extensions_and_codes(string input, string expected)
    {
        Assert.True(PhoneNumber.TryNormalise(input, WithNine, out var number));
        Assert.Equal(expected, number);
    }

    [Fact]
    public void International_form_is_kept_when_conversion_is_off()
    {
        Assert.True(PhoneNumber.TryNormalise("+44 20 7946 0000", Default with { ConvertInternational = false }, out var number));
        Assert.Equal("+442079460000", number);
    }

    /// <summary>
    /// On failure the out value is an empty string, not null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("tel:")]
    [InlineData("call me")]
    [InlineData("020+7946")]
    [InlineData("+")]
    [InlineData("#*#")]
    public void Refuses_what_cannot_be_dialled(string? input)
    {
        Assert.False(PhoneNumber.TryNormalise(input, Default, out var number));
        Assert.Equal("", number);
    }

    [Fact]
    public void Length_limit_allows_for_the_plus_sign()
    {
        // A "+" followed by 32 digits is accepted and one more digit is refused, so the plus sign
        // does not count towards the limit.
        Assert.True(PhoneNumber.TryNormalise("+" + new string('1', 32), Default, out _));
        Assert.False(PhoneNumber.TryNormalise("+" + new string('1', 33), Default, out _));
    }

    /// <summary>
    /// 07 and 01632 numbers split 5+6, 020 numbers split 3+4+4, and numbers of other lengths are
    /// left as they are.
    /// </summary>
    [Theory]
    [InlineData("07700900123", "07700 900123")]
    [InlineData("02079460000", "020 7946 0000")]
    [InlineData("01632960000", "01632 960000")]
    [InlineData("0770090012", "0770090012")]
    [InlineData("201", "201")]
    public void Format_lays_out_uk_numbers(string number, string expected)
        => Assert.Equal(expected, PhoneNumber.Format(number));
}
