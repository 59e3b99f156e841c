using System;
using System.Globalization;

namespace Privitix.Template
{
	/// <summary>
	/// Format provider for the template date names that String.Format does not know. "AP" gives
	/// the current culture's AM or PM designator, which is empty in a culture that has none.
	/// Other formats fall back to the value's own formatting.
	/// </summary>
	public class DateTimeFormatter : IFormatProvider, ICustomFormatter
	{
		public object GetFormat(Type formatType)
		{
			return formatType == typeof(ICustomFormatter) ? this : null;
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			if (format == "AP" && arg is DateTime)
			{
				DateTimeFormatInfo info = CultureInfo.CurrentCulture.DateTimeFormat;
				return ((DateTime)arg).Hour < 12 ? info.AMDesignator : info.PMDesignator;
			}
			IFormattable formattable = arg as IFormattable;
			return formattable != null ? formattable.ToString(format, CultureInfo.CurrentCulture) : Convert.ToString(arg, CultureInfo.CurrentCulture);
		}
	}
}
