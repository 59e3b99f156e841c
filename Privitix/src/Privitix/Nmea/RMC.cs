using System;
using System.Globalization;

using Privitix.Geo;

namespace Privitix.Nmea
{
	/// <summary>
	/// The standard NMEA 0183 recommended minimum sentence
	/// "$GPRMC,hhmmss.sss,A,ddmm.mmmmmm,N,dddmm.mmmmmm,E,knots,course,ddmmyy,,*HH".
	/// Status 'A' is a valid fix, 'V' an invalid one. RMC carries no altitude, so it reads back as
	/// 0. Any talker ("GPRMC", "GNRMC", ...) is accepted when reading.
	/// </summary>
	public class RMC : NmeaBase
	{
		public const string NAME = "GPRMC";

		private Position m_position = null;
		private Velocity m_velocity = null;
		private DateTime m_utc;
		private bool m_bValid = true;

		/// <summary>
		/// Builds the sentence for a track point; a missing velocity is sent as empty speed and
		/// course.
		/// </summary>
		public RMC(TrackPoint trackPoint)
		{
			m_position = trackPoint.Position;
			m_velocity = trackPoint.Velocity;
			m_utc = trackPoint.UTC;
			m_bValid = trackPoint.Valid;
		}

		public RMC(Sentence sentence) : this(sentence.Fields, 0)
		{
		}

		/// <summary>
		/// Reads the RMC fields that start at iOffset (FRPOS puts a username in front of them).
		/// </summary>
		internal RMC(string[] arrFields, int iOffset)
		{
			string[] f = new string[10];
			for (int i = 0; i < f.Length; i++)
				f[i] = iOffset + i < arrFields.Length ? arrFields[iOffset + i] : string.Empty;

			m_bValid = f[1] == "A";
			double dblLatitude = ParseCoordinate(f[2], 2) * (f[3] == "S" ? -1 : 1);
			double dblLongitude = ParseCoordinate(f[4], 3) * (f[5] == "W" ? -1 : 1);
			m_position = new Position(dblLongitude, dblLatitude, 0);
			m_velocity = new Velocity(ParseDouble(f[6]), ParseDouble(f[7]), SpeedUnits.Knots);

			DateTime date = DateTime.ParseExact(f[8], "ddMMyy", CultureInfo.InvariantCulture);
			TimeSpan time = DateTime.ParseExact(f[0], new string[] { "HHmmss", "HHmmss.f", "HHmmss.ff", "HHmmss.fff" },
				CultureInfo.InvariantCulture, DateTimeStyles.None).TimeOfDay;
			m_utc = DateTime.SpecifyKind(date.Date + time, DateTimeKind.Utc);
		}

		public Position Position
		{
			get { return m_position; }
		}

		/// <summary>
		/// Ground speed (read from knots) and heading in degrees.
		/// </summary>
		public Velocity Velocity
		{
			get { return m_velocity; }
		}

		public DateTime UTC
		{
			get { return m_utc; }
		}

		public static bool IsRMC(Sentence sentence)
		{
			return sentence != null && sentence.Name.Length == 5 && sentence.Name.EndsWith("RMC");
		}

		public override Sentence ToSentence()
		{
			return new Sentence(NAME, ToFields());
		}

		/// <summary>
		/// The fields after the name.
		/// </summary>
		internal string[] ToFields()
		{
			string strSpeed = string.Empty;
			string strCourse = string.Empty;
			if (m_velocity != null)
			{
				strSpeed = m_velocity.GroundSpeedWithUnit(SpeedUnits.Knots).ToString("0.###", CultureInfo.InvariantCulture);
				strCourse = m_velocity.Heading.ToString("0.##", CultureInfo.InvariantCulture);
			}
			return new string[] {
				m_utc.ToString("HHmmss.fff", CultureInfo.InvariantCulture),
				m_bValid ? "A" : "V",
				FormatCoordinate(Math.Abs(m_position.Latitude), 2), m_position.Latitude < 0 ? "S" : "N",
				FormatCoordinate(Math.Abs(m_position.Longitude), 3), m_position.Longitude < 0 ? "W" : "E",
				strSpeed, strCourse,
				m_utc.ToString("ddMMyy", CultureInfo.InvariantCulture),
				string.Empty, string.Empty
			};
		}

		/// <summary>
		/// Degrees as "ddmm.mmmmmm" (iDegreeDigits 2) or "dddmm.mmmmmm" (3).
		/// </summary>
		private static string FormatCoordinate(double dblDegrees, int iDegreeDigits)
		{
			// Rounded to whole millionths of a minute first, so 59.9999999 minutes carry into the
			// degrees instead of printing as 60.
			long lMicroMinutes = (long)Math.Round(dblDegrees * 60000000.0);
			long lDegrees = lMicroMinutes / 60000000;
			double dblMinutes = (lMicroMinutes % 60000000) / 1000000.0;
			return lDegrees.ToString(new string('0', iDegreeDigits), CultureInfo.InvariantCulture)
				+ dblMinutes.ToString("00.000000", CultureInfo.InvariantCulture);
		}

		private static double ParseCoordinate(string str, int iDegreeDigits)
		{
			if (str.Length == 0)
				return 0;
			double dblDegrees = double.Parse(str.Substring(0, iDegreeDigits), CultureInfo.InvariantCulture);
			return dblDegrees + double.Parse(str.Substring(iDegreeDigits), NumberStyles.Float, CultureInfo.InvariantCulture) / 60.0;
		}

		private static double ParseDouble(string str)
		{
			return str.Length == 0 ? 0 : double.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
