/*
 * Represents one recorded fix: a position, a velocity, a timestamp, a validity flag and an
 * optional ID. Every constructor that takes data goes through SetTrackPoint, which overrides the
 * caller's validity flag when a point has no usable position. Equality and hashing use position,
 * velocity, time and validity but not the ID. WriteXml nests the Position and Velocity XML inside
 * a TrackPoint element.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Privitix.Serialization;

namespace Privitix.Geo
{
    [Serialize("trackPoint")]
    public class TrackPoint : IXmlSerializable
    {
        #region TrackPoint ...
        private DateTime m_utc;
        private Position m_position = null;
        private Velocity m_velocity = null;
        /// <summary>
        /// True by default, so a point made by the parameterless constructor counts as valid even
        /// though it has no position.
        /// </summary>
        private bool m_bValid = true;
        /// <summary>
        /// Only the five-argument constructor sets it; all other constructors leave it at 0.
        /// </summary>
        private long m_longID = 0;

        public TrackPoint(Position position, Velocity velocity, DateTime utc, bool bValid, long longID)
        {
            SetTrackPoint(position, velocity, utc, bValid);
            m_longID = longID;
        }

        public TrackPoint(Position position, Velocity velocity, DateTime utc, bool bValid)
        {
            SetTrackPoint(position, velocity, utc, bValid);
        }

        public TrackPoint(Position position, Velocity velocity, DateTime utc)
            : this(position, velocity, utc, true)
        {
        }

        public TrackPoint()
        {
        }

        /// <summary>
        /// The caller's flag is kept only if the position is present and not at the origin. A point
        /// whose latitude and longitude are both within 0.000001 of zero is treated as having no
        /// fix. For example, latitude 0.0000005 and longitude 0 give Valid false even when bValid
        /// is true.
        /// </summary>
        protected void SetTrackPoint(Position position, Velocity velocity, DateTime utc, bool bValid)
        {
            m_position = position;
            m_velocity = velocity;
            m_utc = utc;
            m_bValid = bValid;

            // check if track point is valid
            if (m_position == null ||
                (Math.Abs(m_position.Latitude) <= 0.000001 && Math.Abs(m_position.Longitude) <= 0.000001))
                m_bValid = false;
        }

        protected void SetTrackPoint(Position position, Velocity velocity, DateTime utc)
        {
            SetTrackPoint(position, velocity, utc, true);
        }

        /// <summary>
        /// Uses exact zero for both coordinates, not the 0.000001 tolerance in SetTrackPoint, so a
        /// point at latitude 0.0000005 is invalid but is not null or empty.
        /// </summary>
        public static bool IsNullOrEmpty(TrackPoint tp)
        {
            if (tp == null || tp.Position == null || 
                (tp.Position.Latitude == 0 && tp.Position.Longitude == 0))
                return true;

            return false;
        }

        [Serialize(Name="pos")]
        public Position Position
        {
            get { return m_position; }
            private set { m_position = value; }
        }
        [Serialize(Name="vel")]
        public Velocity Velocity
        {
            get { return m_velocity; }
            private set { m_velocity = value; }
        }
        [Serialize("utc")]
        public DateTime UTC
        {
            get { return m_utc; }
            private set { m_utc = value; }
        }
        [Serialize()]
        public bool Valid
        {
            get { return m_bValid; }
            private set { m_bValid = value; }
        }
        public long ID
        {
            get { return m_longID; }
        }

        public override string ToString()
        {
            return (Valid ? "" : " Invalid ") + "(" + (m_position != null ? m_position.ToString() : "null") + ") (" +
                (m_velocity != null ? m_velocity.ToString() : "null") + ") (" + m_utc.ToString() + ")";
        }

        /// <summary>
        /// Compares position, velocity, UTC time and validity, and treats two null positions or two
        /// null velocities as equal. The ID is not compared, so points that differ only in ID are
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bEquals = false;
            TrackPoint OtherPoint = obj as TrackPoint;
            if (OtherPoint != null)
            {
                bEquals = (OtherPoint.Position == null && this.Position == null) ||
                    (OtherPoint.Position != null && OtherPoint.Position.Equals(this.Position));

                bEquals =
                    bEquals && ((OtherPoint.Velocity == null && this.Velocity == null) ||
                    (OtherPoint.Velocity != null && OtherPoint.Velocity.Equals(this.Velocity)));

                bEquals =
                    bEquals &&
                    (OtherPoint.UTC.Equals(this.UTC) && this.Valid == OtherPoint.Valid);
            }

            return bEquals;
        }

        /// <summary>
        /// XORs the hashes of the same fields Equals uses, with 0 for a null position or velocity,
        /// so equal points hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (Position != null ? Position.GetHashCode() : 0) ^ (Velocity != null ? Velocity.GetHashCode() : 0) ^ UTC.GetHashCode() ^ Valid.GetHashCode();
        }
        #endregion

        #region Xml serialization ...
        /// <summary>
        /// Position and Velocity must both be set, because their own WriteXml is called directly.
        /// The "u" pattern formats the stored time as it is and appends Z without any time zone
        /// conversion, so UTC should already hold a universal time.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("TrackPoint");
            this.Position.WriteXml(writer);
            this.Velocity.WriteXml(writer);
            writer.WriteStartElement("TimeStamp");
            writer.WriteValue(UTC.ToString("u", System.Globalization.DateTimeFormatInfo.InvariantInfo));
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
