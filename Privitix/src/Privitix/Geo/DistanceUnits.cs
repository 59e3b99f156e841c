namespace Privitix.Geo
{
    public class DistanceUnits
    {
        public DistanceUnits()
        {
        }

        /// <summary>
        /// Multiply a distance in meters by one of these factors, e.g. 1000 m × Mile ≈ 0.621 miles.
        /// </summary>
        public static readonly double // Conversion relative 1 meter is:
            Foot = 3.2808399, // 1 foot = 0.3048 meter => 1/0.3048 = 3.2808
            Yard = 1.0936133, // 1 yard = 0.9144 meter => 1/0.9144 = 1.0936
            Mile = 0.000621371192; // 1 mile = 1609.344 meter => 1/1609.344 = 0.0006213
    }
}
