/*
 * Holds a ground speed and a heading. The speed is stored as given, together with a unit factor
 * that GroundSpeed divides out. GroundSpeed, equality, hashing, ToString and WriteXml all use that
 * divided speed, and GroundSpeedWithUnit scales it into another unit by multiplying by that unit's
 * factor.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Privitix.Serialization;

namespace Privitix.Geo
{
    [Serialize(Name="vel")]
    public class Velocity: IXmlSerializable
    {
        double m_dblGroundSpeed = 0;
        /// <summary>
        /// Factor the stored speed is divided by; 1 leaves the speed unchanged.
        /// </summary>
        double m_dblUnit = 1;

        double m_dblHeading = 0;

        /// <summary>
        /// Returns the smaller angle between two headings, from 0 to 180. The absolute difference
        /// is first reduced by whole turns and then folded. For -175 and 175 the difference is 350,
        /// which becomes 360 - 350 = 10. For 730 and 10 it is 720, which reduces to 0.
        /// </summary>
        public static double HeadingDiff(double dblHeadingOne, double dblHeadingTwo)
        {
            double dblDoubleDiff =
                dblHeadingOne - dblHeadingTwo;

            if (dblDoubleDiff < 0)
                dblDoubleDiff = -dblDoubleDiff;

            if ((dblDoubleDiff < 0) || (dblDoubleDiff > 360.0))
            {
                int i = (int)(dblDoubleDiff / 360.0);
                dblDoubleDiff -= i * 360.0;
            }

            // Things that are -175, and +175 degrees apart, are not +350 degrees, but 10 degrees apart..
            if (dblDoubleDiff > 180)
                dblDoubleDiff = 360 - dblDoubleDiff;

            return dblDoubleDiff;
        }

        public Velocity()
        {
        }

        public Velocity(double dblGroundSpeed, double dblHeading)
        {
            m_dblGroundSpeed = dblGroundSpeed;
            m_dblHeading = dblHeading;
            m_dblUnit = 1.0;
        }

        /// <summary>
        /// For example, Velocity(36, 90, 3.6) stores 36 and reports GroundSpeed 10, and
        /// GroundSpeedWithUnit(3.6) gives 36 again.
        /// </summary>
        public Velocity(double dblGroundSpeed, double dblHeading, double dblUnit)
            : this(dblGroundSpeed, dblHeading)
        {
            m_dblUnit = dblUnit;
        }

        [Serialize(Name="speed", numDecimals=2)]
        public double GroundSpeed
        {
            get { return m_dblGroundSpeed / m_dblUnit; }
            private set { m_dblGroundSpeed = value; }
        }

        public double GroundSpeedWithUnit(double dblUnit)
        {
            return (m_dblGroundSpeed / m_dblUnit) * dblUnit;
        }

        [Serialize(Name="heading", numDecimals=1)]
        public double Heading
        {
            get { return m_dblHeading; }
            private set { m_dblHeading = value; }
        }

        #region String and Hash functions...

        /// <summary>
        /// Requires the exact Velocity type, so an instance of a subclass never compares equal. The
        /// comparison uses the unit-adjusted speed and exact double equality, so Velocity(36, 0,
        /// 3.6) equals Velocity(10, 0).
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bEquals = false;

            if (obj == null)
            {
            }
            else if (obj.GetType() == typeof(Velocity))
            {
                Velocity OtherVelocity = (Velocity)obj;

                bEquals = this.Heading == OtherVelocity.Heading && this.GroundSpeed == OtherVelocity.GroundSpeed;
            }

            return bEquals;
        }

        public override int GetHashCode()
        {
            return Heading.GetHashCode() ^ GroundSpeed.GetHashCode();
        }

        public override string ToString()
        {
            return GroundSpeed + ", " + Heading;
        }
        #endregion

        #region Xml serialization ...
        /// <summary>
        /// Writes Heading before GroundSpeed, and the speed written is already divided by the unit
        /// factor.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Velocity");
            writer.WriteStartElement("Heading");
            writer.WriteValue(Heading);
            writer.WriteEndElement();
            writer.WriteStartElement("GroundSpeed");
            writer.WriteValue(GroundSpeed);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        public void ReadXml(XmlReader reader)
        {
            throw new Exception("ReadXml is not implemented.");
        }
        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion
    }
}
