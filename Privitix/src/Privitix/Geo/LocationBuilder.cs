/*
 * Holds an editable set of address fields and a position that can be filled piece by piece, copied
 * from an existing Location, or read from XML, and then turned into a Location by ToLocation. The
 * copy constructor and ReadXml assign through the properties, so the builder's position is always
 * a new Position built from the given coordinates. ReadXml and WriteXml use the same element
 * names, so what WriteXml emits can be read back by ReadXml, apart from the fields WriteXml leaves
 * out.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace Privitix.Geo
{
    public class LocationBuilder
    {
        /// <summary>
        /// Null until a position is assigned. ToLocation passes it on as it is, and WriteXml needs
        /// it to be set.
        /// </summary>
        private Position m_Position = null;
        private string m_strCountryName = null;
        private string m_strAdministrativeAreaName = null;
        private string m_strSubAdministrativeAreaName = null;
        private string m_strCityName = null;
        private string m_strPostalCodeNumber = null;
        private string m_strStreetName = null;
        private string m_strStreetNumber = null;
        private string m_strStreetBox = null;
        private string m_strAddress = null;
        private string m_strPointOfInterest = null;
        private string m_strDescription = null;
        /// <summary>
        /// Stays zero for a new builder and for a location read by ReadXml, which never sets it.
        /// </summary>
        private int m_iCategoryID = 0;

        public LocationBuilder()
        {
        }

        /// <summary>
        /// Copies every field of the given location. Neither location nor its Position may be null,
        /// because the Position setter reads the coordinates of its value.
        /// </summary>
        public LocationBuilder(Location location)
        {
            Position = location.Position;
            CountryName = location.CountryName;
            CityName = location.CityName;
            PostalCodeNumber = location.PostalCodeNumber;
            StreetName = location.StreetName;
            StreetNumber = location.StreetNumber;
            StreetBox = location.StreetBox;
            Address = location.Address;
            AdministrativeAreaName = location.AdministrativeAreaName;
            SubAdministrativeAreaName = location.SubAdministrativeAreaName;
            PointOfInterest = location.PointOfInterest;
            Description = location.Description;
            CategoryID = location.CategoryID;
        }

        /// <summary>
        /// The arguments are positional, so their order must match the parameters of the Location
        /// constructor: country, city, postal code, street name, number, box, address, the two area
        /// names, point of interest, description, category.
        /// </summary>
        public Location ToLocation()
        {
            return new Location(m_Position, m_strCountryName, m_strCityName, m_strPostalCodeNumber,
                m_strStreetName, m_strStreetNumber, m_strStreetBox, m_strAddress, m_strAdministrativeAreaName,
                m_strSubAdministrativeAreaName, m_strPointOfInterest, m_strDescription, m_iCategoryID);
        }

        public Position Position
        {
            get { return m_Position; }
            // Stores a new Position made from the value's longitude, latitude and altitude rather
            // than the value itself, so a null value throws a NullReferenceException.
            set { m_Position = new Position(value.Longitude, value.Latitude, value.Altitude); }
        }
        public string CountryName
        {
            get { return m_strCountryName; }
            set { m_strCountryName = value; }
        }
        public string CityName
        {
            get { return m_strCityName; }
            set { m_strCityName = value; }
        }
        public string PostalCodeNumber
        {
            get { return m_strPostalCodeNumber; }
            set { m_strPostalCodeNumber = value; }
        }
        public string StreetBox
        {
            get { return m_strStreetBox; }
            set { m_strStreetBox = value; }
        }
        public string StreetName
        {
            get { return m_strStreetName; }
            set { m_strStreetName = value; }
        }
        public string StreetNumber
        {
            get { return m_strStreetNumber; }
            set { m_strStreetNumber = value; }
        }
        public string Address
        {
            get { return m_strAddress; }
            set { m_strAddress = value; }
        }
        public string AdministrativeAreaName
        {
            get { return m_strAdministrativeAreaName; }
            set { m_strAdministrativeAreaName = value; }
        }
        public string SubAdministrativeAreaName
        {
            get { return m_strSubAdministrativeAreaName; }
            set { m_strSubAdministrativeAreaName = value; }
        }
        public string PointOfInterest
        {
            get { return m_strPointOfInterest; }
            set { m_strPointOfInterest = value; }
        }
        public string Description
        {
            get { return m_strDescription; }
            set { m_strDescription = value; }
        }
        public int CategoryID
        {
            get { return m_iCategoryID; }
            set { m_iCategoryID = value; }
        }

        /// <summary>
        /// Scans forward from the reader's current node until it meets the Location end tag or runs
        /// out of input. Each element with a recognized local name fills its field, and other
        /// elements are ignored. Element order does not matter, and a missing element leaves its
        /// field unchanged. Coordinates are gathered in locals and turned into a Position only
        /// after the loop, so absent ones become 0; for example, input with only Latitude 51.2
        /// gives Position(0, 51.2, 0).
        /// </summary>
        public void ReadXml(XmlReader xmlReader)
        {
            double lon = 0, lat = 0, alt = 0;
            // A do-while, so the node the reader is already on is examined before the first Read.
            do
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlReader.LocalName == "Address")
                    {
                        Address = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "AdministrativeAreaName")
                    {
                        AdministrativeAreaName = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "CityName")
                    {
                        CityName = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "CountryName")
                    {
                        CountryName = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "PostalCodeNumber")
                    {
                        PostalCodeNumber = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "StreetBox")
                    {
                        StreetBox = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "StreetName")
                    {
                        StreetName = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "StreetNumber")
                    {
                        StreetNumber = xmlReader.ReadString();
                    }
                    else if (xmlReader.LocalName == "SubAdministrativeAreaName")
                    {
                        SubAdministrativeAreaName = xmlReader.ReadString();
                    }
                    // position
                    else if (xmlReader.LocalName == "Longitude")
                    {
                        // Invariant parsing treats a dot as the decimal separator whatever the
                        // machine's culture, matching the invariant formatting in WriteXml.
                        lon = Double.Parse(xmlReader.ReadString(), NumberFormatInfo.InvariantInfo);
                    }
                    else if (xmlReader.LocalName == "Latitude")
                    {
                        lat = Double.Parse(xmlReader.ReadString(), NumberFormatInfo.InvariantInfo);
                    }
                    else if (xmlReader.LocalName == "Altitude")
                    {
                        alt = Double.Parse(xmlReader.ReadString(), NumberFormatInfo.InvariantInfo);
                    }
                }
                else if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    // Only the closing Location tag ends the loop; end tags of the child elements
                    // are passed over.
                    if (xmlReader.LocalName == "Location")
                        break;
                }
            } while (xmlReader.Read());

            // Goes through the Position setter, which copies the coordinates into another new
            // Position.
            Position = new Position(lon, lat, alt);
        }

        /// <summary>
        /// Writes a Location element holding the nine address strings and the three coordinates.
        /// PointOfInterest, Description and CategoryID are not written, so they do not survive a
        /// write and read through this class. Position must be set, or reading its coordinates
        /// throws.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Location");
            writer.WriteElementString("Address", Address);
            writer.WriteElementString("AdministrativeAreaName", AdministrativeAreaName);
            writer.WriteElementString("CityName", CityName);
            writer.WriteElementString("CountryName", CountryName);
            writer.WriteElementString("PostalCodeNumber", PostalCodeNumber);
            writer.WriteElementString("StreetBox", StreetBox);
            writer.WriteElementString("StreetName", StreetName);
            writer.WriteElementString("StreetNumber", StreetNumber);
            writer.WriteElementString("SubAdministrativeAreaName", SubAdministrativeAreaName);
            // position
            writer.WriteElementString("Longitude", Position.Longitude.ToString(NumberFormatInfo.InvariantInfo));
            // As with Longitude, invariant formatting lets ReadXml, which parses with the same
            // format info, read these values back under any culture.
            writer.WriteElementString("Latitude", Position.Latitude.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteElementString("Altitude", Position.Altitude.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteEndElement();
        }
    }
}
