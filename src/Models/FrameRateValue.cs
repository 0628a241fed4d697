/*
 * Holds a frame rate as a reduced fraction and converts between it and setting text. TryParse is
 * the core of the type. It accepts "N/D" or a decimal, with an optional "fps" suffix, scales
 * decimals to a fraction, bounds both parts and reduces them by their GCD. NormalizeSetting,
 * DisplaySetting, ForSource and ValidateSetting all go through TryParse. NormalizeSetting and
 * ValidateSetting pass "Same as source" through untouched.
 */
using System;
using System.Globalization;
using System.IO;

namespace FreeVideoConverter.Models;

/// <summary>
/// Exact rational frame-rate representation.
/// </summary>
public readonly record struct FrameRateValue(long Numerator, long Denominator)
{
    public double FramesPerSecond => (double)Numerator / Denominator;

    /// <summary>
    /// Whole rates print as a plain integer, so 25/1 shows as "25"; other rates print as "N/D".
    /// </summary>
    public string Expression =>
        Denominator == 1
            ? Numerator.ToString(CultureInfo.InvariantCulture)
            : Numerator.ToString(CultureInfo.InvariantCulture) + "/" +
              Denominator.ToString(CultureInfo.InvariantCulture);

    public static bool TryParse(
        string? text,
        out FrameRateValue value,
        bool normalizeNtscAliases = false)
    {
        value = default;
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
            return false;
        // The "fps" suffix is matched case-insensitively and removed before splitting, so "25 fps"
        // parses as "25".
        if (text.EndsWith("fps", StringComparison.OrdinalIgnoreCase))
            text = text[..^3].Trim();

        long numerator, denominator;
        string[] parts = text.Split('/');
        if (parts.Length == 2)
        {
            // NumberStyles.None accepts digits only, so signed or fractional parts such as "-1/2"
            // or "1.5/1" fail.
            if (!long.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out numerator) ||
                !long.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out denominator))
                return false;
        }
        else if (parts.Length == 1 &&
                 decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal decimalValue) &&
                 decimalValue > decimal.Zero && decimalValue <= 1_000_000m)
        {
            // Conservative legacy aliases only. Arbitrary decimals use a bounded
            // denominator and are reduced immediately below.
            if (normalizeNtscAliases && (decimalValue == 23.976m || decimalValue == 29.97m || decimalValue == 59.94m))
            {
                // Only when aliases are requested do these three decimals map to exact
                // 1001-denominator fractions; 29.97 becomes 30000/1001.
                numerator = decimalValue == 23.976m ? 24000 : decimalValue == 29.97m ? 30000 : 60000;
                denominator = 1001;
            }
            else
            {
                // Other decimals are scaled by 10^9 and rounded. 23.976 becomes
                // 23976000000/1000000000, which the GCD step reduces to 2997/125.
                denominator = 1_000_000_000;
                numerator = (long)decimal.Round(
                    decimalValue * denominator,
                    0,
                    MidpointRounding.AwayFromZero);
            }
        }
        else return false;

        // The bounds reject zero or oversized parts, including an explicit "N/0", so the reduction
        // below never divides by zero.
        if (numerator is <= 0 or > 1_000_000_000_000_000 || denominator is <= 0 or > 1_000_000_000)
            return false;
        // Euclid's algorithm runs on positive inputs, so the resulting gcd is at least 1.
        long gcd = numerator, remainder = denominator;
        while (remainder != 0)
        {
            long previous = remainder;
            remainder = gcd % remainder;
            gcd = previous;
        }
        value = new(numerator / gcd, denominator / gcd);
        return double.IsFinite(value.FramesPerSecond) && value.FramesPerSecond > 0;
    }

    /// <summary>
    /// With aliases on, "29.97" normalizes to "30000/1001 fps"; unparseable text is returned
    /// trimmed, and null becomes empty.
    /// </summary>
    public static string NormalizeSetting(string text) =>
        text == "Same as source"
            ? text
            : TryParse(text, out FrameRateValue value, normalizeNtscAliases: true)
                ? value.Expression + " fps"
                : text?.Trim() ?? string.Empty;

    /// <summary>
    /// Parses without aliases and shows the three exact 1001 fractions as familiar decimals, so
    /// "30000/1001 fps" displays as "29.97 fps"; unparseable text is returned unchanged.
    /// </summary>
    public static string DisplaySetting(string text)
    {
        if (!TryParse(text, out FrameRateValue value))
            return text;
        return value.Expression switch
        {
            "24000/1001" => "23.976 fps",
            "30000/1001" => "29.97 fps",
            "60000/1001" => "59.94 fps",
            _ => value.Expression + " fps"
        };
    }

    /// <summary>
    /// Prefers the probed ratio text; otherwise it uses FrameRate, defaulting to 30 when it is
    /// non-finite or not positive.
    /// </summary>
    public static FrameRateValue ForSource(MediaItem item)
    {
        if (TryParse(item.FrameRateRatio, out FrameRateValue probed))
            return probed;
        double source = double.IsFinite(item.FrameRate) && item.FrameRate > 0 ? item.FrameRate : 30;
        foreach (int numerator in new[] { 24000, 30000, 60000 })
        {
            // Values within 0.0005 of an NTSC rate snap to its exact fraction, so 29.9700 becomes
            // 30000/1001.
            if (Math.Abs(source - numerator / 1001.0) < 0.0005)
                return new(numerator, 1001);
        }
        // Anything else is formatted with up to six decimals and reparsed, with 30/1 as the
        // fallback.
        return TryParse(source.ToString("0.######", CultureInfo.InvariantCulture), out FrameRateValue canonical)
            ? canonical
            : new(30, 1);
    }

    /// <summary>
    /// Applies aliases and requires a result between 1 and 240 fps inclusive.
    /// </summary>
    public static void ValidateSetting(string text)
    {
        if (text != "Same as source" &&
            (!TryParse(text, out FrameRateValue value, normalizeNtscAliases: true) ||
             value.FramesPerSecond < 1 || value.FramesPerSecond > 240))
            throw new InvalidDataException("Frame rate must be between 1 and 240 fps.");
    }
}
