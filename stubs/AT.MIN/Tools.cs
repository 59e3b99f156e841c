// Stand-in for the third-party AT.MIN printf library, which no package registry serves.
// Only the member the project calls (Tools.sprintf) is here, written from its callers: C-style
// conversions %d %i %u %f %F %e %E %g %G %x %X %o %s %c %% with the flags - + space # 0, a width
// and a precision.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AT.MIN
{
    public static class Tools
    {
        private static readonly Regex formatRegex = new Regex(@"%(?'flags'[-+ #0]*)(?'width'\d+)?(?:\.(?'precision'\d+))?(?'type'[diufFeEgGxXoscC%])");

        /// <summary>
        /// Formats the parameters as C's sprintf does. Numbers use the provider's decimal
        /// separator. A conversion with no parameter left stays as it is written.
        /// </summary>
        public static string sprintf(IFormatProvider provider, string format, params object[] parameters)
        {
            NumberFormatInfo numberFormat = NumberFormatInfo.GetInstance(provider);
            int next = 0;
            return formatRegex.Replace(format, delegate (Match m)
            {
                char type = m.Groups["type"].Value[0];
                if (type == '%')
                    return "%";
                if (parameters == null || next >= parameters.Length)
                    return m.Value;
                string flags = m.Groups["flags"].Value;
                int width = m.Groups["width"].Success ? int.Parse(m.Groups["width"].Value) : 0;
                int precision = m.Groups["precision"].Success ? int.Parse(m.Groups["precision"].Value) : -1;
                return Pad(Convert(type, flags, precision, parameters[next++], numberFormat), flags, width, "diufFeEgGxXo".IndexOf(type) >= 0);
            });
        }

        private static string Convert(char type, string flags, int precision, object value, NumberFormatInfo numberFormat)
        {
            string text;
            switch (type)
            {
                case 'd': case 'i': case 'u':
                    text = ToLong(value).ToString(numberFormat);
                    if (precision >= 0)
                        text = text.StartsWith("-") ? "-" + text.Substring(1).PadLeft(precision, '0') : text.PadLeft(precision, '0');
                    return Sign(text, flags);
                case 'x': case 'X': case 'o':
                    long number = ToLong(value);
                    text = type == 'o' ? System.Convert.ToString(number, 8) : number.ToString(type == 'x' ? "x" : "X");
                    if (precision >= 0)
                        text = text.PadLeft(precision, '0');
                    if (flags.Contains("#") && number != 0)
                        text = (type == 'o' ? "0" : type == 'x' ? "0x" : "0X") + text;
                    return text;
                case 'f': case 'F':
                    return Sign(ToDouble(value).ToString("F" + (precision < 0 ? 6 : precision), numberFormat), flags);
                case 'e': case 'E':
                    return Sign(Exponent(ToDouble(value), precision < 0 ? 6 : precision, type, numberFormat), flags);
                case 'g': case 'G':
                    return Sign(General(ToDouble(value), precision < 0 ? 6 : Math.Max(precision, 1), type == 'G', flags.Contains("#"), numberFormat), flags);
                case 'c': case 'C':
                    return value is char ? value.ToString() : ((char)ToLong(value)).ToString();
                default:
                    text = System.Convert.ToString(value, numberFormat) ?? "";
                    return precision >= 0 && text.Length > precision ? text.Substring(0, precision) : text;
            }
        }

        /// <summary>
        /// C's exponent form: one digit before the separator and at least two exponent digits.
        /// </summary>
        private static string Exponent(double value, int precision, char type, NumberFormatInfo numberFormat)
        {
            string text = value.ToString((type == 'E' ? "E" : "e") + precision, numberFormat);
            return Regex.Replace(text, @"([eE][+-])0*(\d\d+)$", "$1$2");
        }

        /// <summary>
        /// %g: the exponent form when the exponent is below -4 or not below the precision, else
        /// the fixed form, with trailing zeros dropped unless the # flag is given.
        /// </summary>
        private static string General(double value, int precision, bool upper, bool keepZeros, NumberFormatInfo numberFormat)
        {
            if (value == 0)
                return "0";
            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
            string text;
            if (exponent < -4 || exponent >= precision)
            {
                text = Exponent(value, precision - 1, upper ? 'E' : 'e', numberFormat);
                if (!keepZeros)
                    text = Regex.Replace(text, @"(\" + numberFormat.NumberDecimalSeparator + @"\d*?)0+([eE])", "$1$2").Replace(numberFormat.NumberDecimalSeparator + (upper ? "E" : "e"), upper ? "E" : "e");
                return text;
            }
            text = value.ToString("F" + Math.Max(precision - 1 - exponent, 0), numberFormat);
            if (!keepZeros && text.Contains(numberFormat.NumberDecimalSeparator))
                text = text.TrimEnd('0').TrimEnd(numberFormat.NumberDecimalSeparator.ToCharArray());
            return text;
        }

        private static string Sign(string text, string flags)
        {
            if (text.StartsWith("-"))
                return text;
            return flags.Contains("+") ? "+" + text : flags.Contains(" ") ? " " + text : text;
        }

        /// <summary>
        /// Pads to the width: on the right with the - flag, else with zeros after the sign for a
        /// number with the 0 flag, else with spaces on the left.
        /// </summary>
        private static string Pad(string text, string flags, int width, bool numeric)
        {
            if (text.Length >= width)
                return text;
            if (flags.Contains("-"))
                return text.PadRight(width);
            if (numeric && flags.Contains("0"))
            {
                int signLength = text.Length > 0 && "+- ".IndexOf(text[0]) >= 0 ? 1 : 0;
                if (text.StartsWith("0x") || text.StartsWith("0X"))
                    signLength = 2;
                return text.Substring(0, signLength) + new string('0', width - text.Length) + text.Substring(signLength);
            }
            return text.PadLeft(width);
        }

        private static long ToLong(object value)
        {
            if (value is double || value is float || value is decimal)
                return (long)Math.Truncate(System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
            if (value is char)
                return (char)value;
            return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static double ToDouble(object value)
        {
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
