using System;
using System.Globalization;

namespace Agent.Core
{
    /// <summary>
    /// Lenient reading of what people type into fields: either decimal separator, a clock reading for the
    /// minutes. Kept free of any UI type.
    /// </summary>
    public static class InputText
    {
        /// <summary>
        /// An hours field as minutes: "1,5" and "1.5" are the same half hour, and "2:30" is two and a half
        /// hours as a clock reads it. Beyond a day is refused.
        /// </summary>
        public static bool TryDuration(string text, out int minutes)
        {
            minutes = 0;
            text = (text ?? "").Trim();

            var colon = text.Split(':');
            // Both parts must be plain digits (NumberStyles.None bars signs and spaces). E.g.
            // "2:30" gives 150; "2:75" and "1:2:3" are refused here and then fail the decimal
            // parse too.
            if (colon.Length == 2
                && int.TryParse(colon[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
                && int.TryParse(colon[1], NumberStyles.None, CultureInfo.InvariantCulture, out var rest)
                && hours <= 24
                && rest < 60)
            {
                minutes = hours * 60 + rest;
            }
            else if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                                      CultureInfo.InvariantCulture, out var amount)
                     && amount <= 24)
            {
                // Rounding is to the nearest minute with halves away from zero, e.g. "0,0125" is
                // 0.75 minutes and becomes 1.
                minutes = (int)Math.Round(amount * 60, MidpointRounding.AwayFromZero);
            }
            else
            {
                return false;
            }

            // Values above a full day fail, e.g. "24:30" passes the hours check but is 1470
            // minutes.
            return minutes <= 24 * 60;
        }

        /// <summary>A whole-number field; empty reads as "leave as it is", anything else must be a number.</summary>
        public static bool TryWhole(string text, out int? value)
        {
            value = null;

            text = (text ?? "").Trim();
            if (text.Length == 0)
                return true;

            // A sign is allowed but not thousands separators or a decimal part, so "1.000" and
            // "1,5" are refused.
            if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var amount))
                return false;

            value = amount;
            return true;
        }

        /// <summary>A decimal hours field with either separator; empty reads as "leave as it is".</summary>
        public static bool TryHours(string text, out double? value)
        {
            value = null;

            text = (text ?? "").Trim();
            if (text.Length == 0)
                return true;

            // Both separators read as a decimal point, so "1,5" is 1.5. No sign is allowed, so
            // negative hours are refused, and thousand groupings such as "1,000.5" fail.
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
                                 CultureInfo.InvariantCulture, out var amount))
            {
                return false;
            }

            value = amount;
            return true;
        }
    }
}
