/*
 * Holds a point given by longitude, latitude and altitude, with value equality, an
 * invariant-culture text form and XML output. The fields are set once in the constructor and only
 * read afterwards. The Serialize attributes give the short names and decimal counts used by
 * Privitix.Serialization. WriteXml instead writes its own full element names and applies no
 * rounding.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Privitix.Serialization;

namespace Privitix.Geo
{
    /// <summary>
    /// A point on earth in degrees (longitude, latitude) with an altitude. The XML it writes holds
    /// the Longitude, Latitude and Altitude elements that LocationBuilder.ReadXml reads back.
    /// </summary>
    [Serialize(Name="pos")]
    public class Position: IXmlSerializable
    {
        double m_dblLongitude = 0;
        double m_dblLatitude = 0;
        double m_dblAltitude = 0;

        public Position(double dblLongitude, double dblLatitude, double dblAltitude)
        {
            m_dblLongitude = dblLongitude;
            m_dblLatitude = dblLatitude;
            m_dblAltitude = dblAltitude;
        }

        [Serialize(Name="lon", numDecimals=6)]
        public double Longitude
        {
            get { return m_dblLongitude; }
        }

        [Serialize(Name="lat", numDecimals=6)]
        public double Latitude
        {
            get { return m_dblLatitude; }
        }

        [Serialize(Name="alt", numDecimals=1)]
        public double Altitude
        {
            get { return m_dblAltitude; }
        }

        #region String and Hash functions...
        public override bool Equals(object obj)
        {
            Position OtherPosition = obj as Position;

            // Requires the exact type Position, so an instance of a derived class never equals
            // one, even with the same values. Each coordinate is compared with exact double
            // equality, so 47.1 and 47.1000001 are different positions.
            return OtherPosition != null && obj.GetType() == typeof(Position)
                && this.Longitude == OtherPosition.Longitude
                && this.Latitude == OtherPosition.Latitude
                && this.Altitude == OtherPosition.Altitude;
        }

        public override int GetHashCode()
        {
            // XOR of the three hashes stays the same when values trade places, so (8, 47, 0) and
            // (47, 8, 0) collide. Equal positions still always hash equal.
            return Longitude.GetHashCode() ^ Latitude.GetHashCode() ^ Altitude.GetHashCode();
        }

        public override string ToString()
        {
            // Invariant formatting keeps '.' as the decimal separator in every locale, giving for
            // example "8.5, 47.25, 400".
            return String.Format(NumberFormatInfo.InvariantInfo, "{0}, {1}, {2}", Longitude, Latitude, Altitude);
        }
        #endregion

        #region Xml serialization ...
        public void WriteXml(XmlWriter writer)
        {
            // The Position element is written inside whatever element the caller has already
            // opened, and each value is formatted invariantly.
            writer.WriteStartElement("Position");
            writer.WriteElementString("Longitude", Longitude.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteElementString("Latitude", Latitude.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteElementString("Altitude", Altitude.ToString(NumberFormatInfo.InvariantInfo));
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
