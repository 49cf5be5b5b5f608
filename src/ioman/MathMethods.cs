using System;
using System.Globalization;

namespace ioman
{
    /// <summary>
    /// Numbers written as formula text, with LangSelection.sep as the decimal separator.
    /// </summary>
    public static class MathMethods
    {
        /// <summary>
        /// The shortest text that reads back as the same number.
        /// </summary>
        public static string NumberToString(double value)
        {
            return value.ToString("R", CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// The number written out in full, without an exponent: 1E-05 becomes 0.00001.
        /// </summary>
        public static string LongNumber(double value)
        {
            string text = NumberToString(value);
            int e = text.IndexOfAny(new char[] { 'E', 'e' });
            if (e < 0)
            {
                return text;
            }
            string sign = text[0] == '-' ? "-" : "";
            string mantissa = text.Substring(sign.Length, e - sign.Length);
            int exponent = int.Parse(text.Substring(e + 1), CultureInfo.InvariantCulture);
            // The digits without the separator, and the place of the separator among them.
            int point = mantissa.IndexOf(LangSelection.sep);
            string digits = mantissa.Replace(LangSelection.sep.ToString(), "");
            point = (point < 0 ? mantissa.Length : point) + exponent;
            if (point <= 0)
            {
                return sign + "0" + LangSelection.sep + new string('0', -point) + digits;
            }
            if (point >= digits.Length)
            {
                return sign + digits + new string('0', point - digits.Length);
            }
            return sign + digits.Substring(0, point) + LangSelection.sep + digits.Substring(point);
        }
    }
}
