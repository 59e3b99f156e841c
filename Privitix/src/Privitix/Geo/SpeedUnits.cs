namespace Privitix.Geo
{
    public class SpeedUnits
    {
        public SpeedUnits()
        {
        }

        /// <summary>
        /// Multiply a speed in m/s by one of these factors, e.g. 10 m/s × Kph = 36 km/h.
        /// </summary>
        public static readonly double
            Knots = 1.943844492, // 1 knot = 0.514444 m/s => 1/0.514444 = 1.94384
            Kph = 3.6, // km/h, 1 m/s * 3600 seconds in an hour / 1000 meters in a km = 3.6
            Mph = 2.236936292, // 1 mile per hour = 0.44704 m/s => 1/0.44704 = 2.23693

            MetersPerSecond = 1.0; // relative unit, m/s 
    }
}
