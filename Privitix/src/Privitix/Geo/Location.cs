/*
 * Location holds a geographic position plus optional address and description text, exposed through
 * read-only properties that the Serialize attributes name for output. A display string is made by
 * taking a template, upper-casing its placeholder names, rewriting the underscore names into
 * property names, and parsing it with a ScriptParser backed by an ObjectPropertyResolver over this
 * location. FormattedResult uses a stored string when there is one; otherwise it formats the
 * "[Address]" template through ToFormattedResultLocation, which returns a copy that carries the
 * result. Resolve and SupportedVariables answer template variables by their underscore names.
 * Equality and hashing depend on the position alone, and XML can only be written, not read.
 */
using System;
using Privitix.Serialization;
using System.Xml.Serialization;
using System.Collections.Generic;
using Privitix.Text;

namespace Privitix.Geo
{
	/// <summary>
	/// Places that you can define as named markers in the system
	/// </summary>
    [Serialize("loc")]
    [XmlRoot("Location", IsNullable = false)]
    public class Location : System.Xml.Serialization.IXmlSerializable, ITemplateResolver
    {
        /// <summary>
        /// Constructors that take no ID argument store 0 here.
        /// </summary>
        private long m_ID;

        /// <summary>
        /// The only field that Equals and GetHashCode look at, so two locations with different
        /// address text but equal positions are equal.
        /// </summary>
        private Position m_Position;
        private string m_strCountryName;
        private string m_strAdministrativeAreaName;
        private string m_strSubAdministrativeAreaName;
        private string m_strCityName;
        private string m_strPostalCodeNumber;
        private string m_strStreetName;
        private string m_strStreetNumber;
        private string m_strStreetBox;
        /// <summary>
        /// The raw address string, which is also the text FormattedResult formats when no formatted
        /// result was stored.
        /// </summary>
        private string m_strAddress;
        /// <summary>
        /// Null means no formatted text was given. The FormattedResult getter then formats one on
        /// each read and does not store it here.
        /// </summary>
        private string m_strFormattedResult;

        // Description fields
        private string m_strPointOfInterest;
        /// <summary>
        /// WriteXml writes neither this description nor the point of interest, so they are lost in
        /// XML output.
        /// </summary>
        private string m_strDescription;
        /// <summary>
        /// Resolve has no case for the category and SupportedVariables does not list it, so a
        /// template can never read it through Resolve.
        /// </summary>
        private int m_iCategoryID;

        /// <summary>
        /// Leaves every string null and both the ID and the category at 0.
        /// </summary>
        public Location()
        {

        }

        /// <summary>
        /// Fills only the basic address parts. The ID is 0, the administrative areas, point of
        /// interest and description are null, and the category is 0.
        /// </summary>
        public Location(Position position, 
            string strCountryName, 
            string strCityName, 
            string strPostalCodeNumber, 
            string strStreetName, 
            string strStreetNumber, 
            string strStreetBox, 
            string strAddress) : this(0, position, strCountryName, strCityName, strPostalCodeNumber, strStreetName, strStreetNumber, strStreetBox, strAddress, null, null, null, null, 0)
        { }

        /// <summary>
        /// Adds the two administrative area names to the basic address. The ID is 0, the point of
        /// interest and description are null, and the category is 0.
        /// </summary>
        public Location(Position position,
            string strCountryName,
            string strCityName,
            string strPostalCodeNumber,
            string strStreetName,
            string strStreetNumber,
            string strStreetBox,
            string strAddress,
            string strAdministrativeAreaName,
            string strSubAdministrativeAreaName) : this(0, position, strCountryName, strCityName, strPostalCodeNumber, strStreetName, strStreetNumber, strStreetBox, strAddress, strAdministrativeAreaName, strSubAdministrativeAreaName, null, null, 0)
        { }

        /// <summary>
        /// Takes every descriptive field except the ID and the formatted result. It chains with ID
        /// 0.
        /// </summary>
        public Location(Position position,
            string strCountryName,
            string strCityName,
            string strPostalCodeNumber,
            string strStreetName,
            string strStreetNumber,
            string strStreetBox,
            string strAddress,
            string strAdministrativeAreaName,
            string strSubAdministrativeAreaName,
            string strPointOfInterest,
            string strDescription,
            int iCategoryID) : this(0, position, strCountryName, strCityName, strPostalCodeNumber, strStreetName, strStreetNumber, strStreetBox, strAddress, strAdministrativeAreaName, strSubAdministrativeAreaName, strPointOfInterest, strDescription, iCategoryID)
        { }

        /// <summary>
        /// Same as the full constructor but with a null formatted result, so FormattedResult builds
        /// its text on demand.
        /// </summary>
        public Location(long iID, Position position,
            string strCountryName,
            string strCityName,
            string strPostalCodeNumber,
            string strStreetName,
            string strStreetNumber,
            string strStreetBox,
            string strAddress, 
            string strAdministrativeAreaName,
            string strSubAdministrativeAreaName,
            string strPointOfInterest,
            string strDescription,
            int iCategoryID) : this(iID, position, strCountryName, strCityName, strPostalCodeNumber, strStreetName, strStreetNumber, strStreetBox, strAddress, strAdministrativeAreaName, strSubAdministrativeAreaName, strPointOfInterest, strDescription, iCategoryID, null)
        { }

        /// <summary>
        /// Every other constructor ends here, and this is the only place where all the fields are
        /// set. Values are stored exactly as passed, without checks, so null strings stay null.
        /// </summary>
        public Location(long iID, Position position,
            string strCountryName,
            string strCityName,
            string strPostalCodeNumber,
            string strStreetName,
            string strStreetNumber,
            string strStreetBox,
            string strAddress,
            string strAdministrativeAreaName,
            string strSubAdministrativeAreaName,
            string strPointOfInterest,
            string strDescription,
            int iCategoryID,
            string strFormattedResult)
        {
            // The ID is stored as given. It is not validated, and 0 is accepted.
            m_ID = iID;
            m_Position = position;
            m_strCountryName = strCountryName;
            m_strCityName = strCityName;
            m_strPostalCodeNumber = strPostalCodeNumber;
            m_strStreetName = strStreetName;
            m_strStreetNumber = strStreetNumber;
            m_strStreetBox = strStreetBox;
            m_strAddress = strAddress;
            m_strAdministrativeAreaName = strAdministrativeAreaName;
            m_strSubAdministrativeAreaName = strSubAdministrativeAreaName;
            m_strPointOfInterest = strPointOfInterest;
            m_strDescription = strDescription;
            m_iCategoryID = iCategoryID;
            // A null formatted result makes FormattedResult build one on demand from the
            // "[Address]" template.
            m_strFormattedResult = strFormattedResult;          
        }

        /// <summary>
        /// Each setter is private, so after construction the values can only be changed from inside
        /// this class.
        /// </summary>
        [Serialize("id")]
        public long ID
        {
            get { return m_ID; }
            private set { m_ID = value; }
        }

        [Serialize(Name = "pos")]
        public Position Position
        {
            get { return m_Position; }
            private set { m_Position = value; }
        }

        [Serialize(Name = "countryName")]
        public string CountryName
        {
            get
            {
                return m_strCountryName;
            }
            private set
            {
                m_strCountryName = value;
            }
        }

        [Serialize(Name = "cityName")]
        public string CityName
        {
            get { return m_strCityName; }
            private set { m_strCityName = value; }
        }

        [Serialize(Name = "postalCodeNumber")]
        public string PostalCodeNumber
        {
            get { return m_strPostalCodeNumber; }
            private set { m_strPostalCodeNumber = value; }
        }

        [Serialize(Name = "streetBox")]
        public string StreetBox
        {
            get { return m_strStreetBox; }
            private set { m_strStreetBox = value; }
        }

        [Serialize(Name = "streetName")]
        public string StreetName
        {
            get { return m_strStreetName; }
            private set { m_strStreetName = value; }
        }

        [Serialize(Name = "streetNumber")]
        public string StreetNumber
        {
            get { return m_strStreetNumber; }
            private set { m_strStreetNumber = value; }
        }

        [Serialize(Name = "address")]
        public string Address
        {
            get { return m_strAddress; }
            private set { m_strAddress = value; }
        }
        
        [Serialize(Name = "administrativeAreaName")]
        public string AdministrativeAreaName
        {
            get { return m_strAdministrativeAreaName; }
            private set { m_strAdministrativeAreaName = value; }
        }
        
        [Serialize(Name = "subAdministrativeAreaName")]
        public string SubAdministrativeAreaName
        {
            get { return m_strSubAdministrativeAreaName; }
            private set { m_strSubAdministrativeAreaName = value; }
        }

        [Serialize(Name = "pointOfInterest")]
        public string PointOfInterest
        {
            get { return m_strPointOfInterest; }
            private set { m_strPointOfInterest = value; }
        }

        [Serialize(Name = "description")]
        public string Description
        {
            get { return m_strDescription; }
            private set { m_strDescription = value; }
        }

        [Serialize(Name = "categoryId")]
        public int CategoryID
        {
            get { return m_iCategoryID; }
            private set { m_iCategoryID = value; }
        }

        [Serialize(Name = "formattedResult")]
        public string FormattedResult
        {
            // Example of the fallback. With a null stored result and Address "Main St 1",
            // ToFormattedResultLocation("[Address]") formats the text and returns a copy whose
            // stored result is "Main St 1", and that copy's getter returns the text directly.
            get
            {
                string strFormattedResult = null;

                // Check if we have our formatted result
                if (m_strFormattedResult == null)
                {
                     // This cannot recurse, because ToFormattedResultLocation always gives the
                     // copy a non-null formatted result, so the copy takes the else branch.
                     Location locationFormattedResult = this.ToFormattedResultLocation("[Address]");
                     // The copy is thrown away after this read, so the next read with a null field
                     // formats again.
                     strFormattedResult = locationFormattedResult.FormattedResult;
                }
                else
                {
                    strFormattedResult = m_strFormattedResult;
                }

                return strFormattedResult;
            }
            private set { m_strFormattedResult = value; }
        }

        /// <summary>
        /// Any object that is not a Location, null included, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bEquals = false;

            Location locationToCompare = obj as Location;
            if (locationToCompare != null)
            {
                // Two locations are equal when their positions are equal. Address text, ID and
                // category are ignored.
                bEquals = this.Position.Equals(locationToCompare.Position);
            }

            return bEquals;
        }

        public override int GetHashCode()
        {
            // Hashes the position only, to stay consistent with Equals. A null position hashes to
            // 0.
            return (this.Position != null) ? this.Position.GetHashCode() : 0;
        }

        /// <summary>
        /// Convert arguments into a string
        /// </summary>
        /// <returns>String with information about the arguments</returns>
        public override string ToString()
        {
            // Fallback order: formatted result, then raw address, then the type name.
            string strName = m_strFormattedResult; 

            // ToString reads the stored field, not the FormattedResult property, so it never
            // triggers template formatting.
            if (strName == null)
                strName = Address;

            if (strName == null)
                strName = base.ToString();

            return strName;
        }
        #region IXmlSerializable Members

        /// <summary>
        /// IXmlSerializable allows a null schema here.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Deserialization from xml is not supported
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(global::System.Xml.XmlReader reader)
        {
            // Any attempt to deserialize a Location from XML ends with this exception.
            throw new Exception("ReadXml is not implemented.");
        }

        /// <summary>
        /// Serializes the location to xml
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(global::System.Xml.XmlWriter writer)
        {
            // The element names are written in a fixed order. Point of interest, description, ID
            // and category are not written.
            writer.WriteStartElement(typeof(Location).Name);
            // The position writes its own XML inside the Location element, before every address
            // element.
            this.m_Position.WriteXml(writer);
            writer.WriteStartElement("CountryName");
            writer.WriteString(this.m_strCountryName);
            writer.WriteEndElement();
            
            // The administrative areas come before the city in the XML. This order differs from
            // the constructor argument order.
            writer.WriteStartElement("AdministrativeAreaName");
            writer.WriteString(this.m_strAdministrativeAreaName);
            writer.WriteEndElement();

            writer.WriteStartElement("SubAdministrativeAreaName");
            writer.WriteString(this.m_strSubAdministrativeAreaName);
            writer.WriteEndElement();

            writer.WriteStartElement("CityName");
            writer.WriteString(this.m_strCityName);
            writer.WriteEndElement();

            writer.WriteStartElement("PostalCodeNumber");
            writer.WriteString(this.m_strPostalCodeNumber);
            writer.WriteEndElement();

            writer.WriteStartElement("StreetName");
            writer.WriteString(this.m_strStreetName);
            writer.WriteEndElement();

            writer.WriteStartElement("StreetNumber");
            writer.WriteString(this.m_strStreetNumber);
            writer.WriteEndElement();

            writer.WriteStartElement("StreetBox");
            writer.WriteString(this.m_strStreetBox);
            writer.WriteEndElement();

            writer.WriteStartElement("Address");
            writer.WriteString(this.m_strAddress);
            writer.WriteEndElement();
            // Closes the Location element opened at the start of this method.
            writer.WriteEndElement();
        }

        /// <summary>
        /// Get a string representation of the current location
        /// </summary>
        /// <param name="strResultFormatTemplate">Reference to format description</param>
        /// <param name="charsTrimStartEnd">Array with characters to trim from template</param>
        /// <returns>A string rep of the location</returns>
        public string FormatResult(string strResultFormatTemplate, char[] charsTrimStartEnd)
        {
            // Starts empty, so a null or empty template returns "" and never null.
            string strFormatedResult = "";
            // A null or empty template yields an empty string, not null.
            if (!String.IsNullOrEmpty(strResultFormatTemplate))
            {
                // Only the placeholder names are upper-cased by this step, so they match without
                // regard to case; the text around them and printf formats stay as written.
                string strFormatTemplate = this.m_ReplaceTemplateVariableNamesWithPropertyNames(strResultFormatTemplate);
                // The resolver works over this instance, so the rewritten placeholder names have
                // to match property names of Location.
                ScriptParser scriptParser = new ScriptParser(new ObjectPropertyResolver(this));
                // The parsed text can have leading or trailing separators when some address parts
                // are empty. The trimming below removes them.
                strFormatedResult = scriptParser.ParseExpression(strFormatTemplate);

                // Follow the requested format for all callers...
                strFormatedResult = strFormatedResult.Trim();
                // Example with the separators ' ' and ','. " , Main St, " is trimmed to ", Main
                // St,", then TrimStart gives "Main St," and TrimEnd gives "Main St".
                strFormatedResult = strFormatedResult.TrimStart(charsTrimStartEnd);
                // Only the ends are trimmed. Separators between two filled parts stay untouched.
                strFormatedResult = strFormatedResult.TrimEnd(charsTrimStartEnd);
            }

            return strFormatedResult;
        }

        /// <summary>
        /// Create a new location class
        /// </summary>
        /// <param name="strResultFormatTemplate">Reference to format description</param>
        /// <returns>A new Location object with the new format</returns>
        public Location ToFormattedResultLocation(string strResultFormatTemplate)
        {
            // A null template is rejected here, while an empty one yields a location whose
            // formatted result is "".
            if (strResultFormatTemplate == null)
            {
                throw new ArgumentException("Parameter strResultFormatTemplate can not be null");
            }

            // Spaces and commas are trimmed so that missing address parts leave no dangling
            // separators.
            string strFormatedResult = FormatResult(strResultFormatTemplate, new char[]{' ', ','});

            // An extra guard, so the copy built below always carries a non-null formatted result
            // and its FormattedResult getter never formats again.
            if (strFormatedResult == null)
            {
                strFormatedResult = "";
            }

            // The copy repeats every field of this location. Only the formatted result is new.
            return new Location(this.ID,
                this.Position,
                this.CountryName,
                this.CityName,
                this.PostalCodeNumber,
                this.StreetName,
                this.StreetNumber,
                this.StreetBox,
                this.Address,
                this.AdministrativeAreaName,
                this.SubAdministrativeAreaName,
                this.PointOfInterest,
                this.Description,
                this.CategoryID,
                strFormatedResult);
        }

        /// <summary>
        /// Answers variables by their underscore names, which differs from FormatResult, where the
        /// names are first rewritten into property names.
        /// </summary>
        public TemplateVariable Resolve(TemplateParser p, string strVariable)
        {
            // Variable names are matched case-insensitively. Unknown names, and known ones whose
            // value is null, resolve to an empty string rather than failing.
            strVariable = strVariable.ToUpperInvariant();
            // Starts as an empty-string variable under the upper-cased name. This value is
            // returned for the default case and for any known name whose value is null.
            TemplateVariable tv = new TemplateVariable(strVariable, String.Empty, typeof(System.String));

            // The switch holds twelve cases, one for each name listed in SupportedVariables.
            switch (strVariable)
            {
                // The position is returned as its ToString text, not as a Position object.
                case ("POSITION"):
                    if (this.Position != null)
                        tv = new TemplateVariable(strVariable, this.Position.ToString(), typeof(System.String));
                    break;
                
                case ("COUNTRY_NAME"):
                    if (this.CountryName != null)
                        tv = new TemplateVariable(strVariable, this.CountryName, typeof(System.String));
                    break;
                    
		        case ("ADMINISTRATIVE_AREA_NAME"):
                    if (this.AdministrativeAreaName != null)
                        tv = new TemplateVariable(strVariable, this.AdministrativeAreaName, typeof(System.String));
                    break;

                case ("SUB_ADMINISTRATIVE_AREA_NAME"):
                    if (this.SubAdministrativeAreaName != null)
                        tv = new TemplateVariable(strVariable, this.SubAdministrativeAreaName, typeof(System.String));
                    break;
                
                case ("CITY_NAME"):
                    if (this.CityName != null)
                        tv = new TemplateVariable(strVariable, this.CityName, typeof(System.String));
                    break;
                
                case ("POSTAL_CODE_NUMBER"):
                    if (this.PostalCodeNumber != null)
                        tv = new TemplateVariable(strVariable, this.PostalCodeNumber, typeof(System.String));
                    break;
                
                case ("STREET_NAME"):
                    if (this.StreetName != null)
                        tv = new TemplateVariable(strVariable, this.StreetName, typeof(System.String));
                    break;
                
                case ("STREET_NUMBER"):
                    if (this.StreetNumber != null)
                        tv = new TemplateVariable(strVariable, this.StreetNumber, typeof(System.String));
                    break;
                
                case ("STREET_BOX"):
                    if (this.StreetBox != null)
                        tv = new TemplateVariable(strVariable, this.StreetBox, typeof(System.String));
                    break;
                
                case ("ADDRESS"):
                    if (this.Address != null)
                        tv = new TemplateVariable(strVariable, this.Address, typeof(System.String));
                    break;
                
                case ("POINT_OF_INTEREST"):
                    if (this.PointOfInterest != null)
                        tv = new TemplateVariable(strVariable, this.PointOfInterest, typeof(System.String));
                    break;

                case ("DESCRIPTION"):
                    if (this.Description != null)
                        tv = new TemplateVariable(strVariable, this.Description, typeof(System.String));                
                    break;

                default:
                    break;
            }

            return tv;
        }

        /// <summary>
        /// A new list is built on every read, so callers may change it freely. Its names have to
        /// stay in step with the cases in Resolve.
        /// </summary>
        public List<TemplateVariable> SupportedVariables
        {
            get 
            {
                // The twelve names appear in the same order as the cases in Resolve. Each value is
                // empty because this list only describes the names.
                return new List<TemplateVariable>()
                {
                    new TemplateVariable("POSITION", string.Empty, typeof(System.String)),
                    new TemplateVariable("COUNTRY_NAME", string.Empty, typeof(System.String)),
                    new TemplateVariable("ADMINISTRATIVE_AREA_NAME", string.Empty, typeof(System.String)),
                    new TemplateVariable("SUB_ADMINISTRATIVE_AREA_NAME", string.Empty, typeof(System.String)),
                    new TemplateVariable("CITY_NAME", string.Empty, typeof(System.String)),
                    new TemplateVariable("POSTAL_CODE_NUMBER", string.Empty, typeof(System.String)),
                    new TemplateVariable("STREET_NAME", string.Empty, typeof(System.String)),
                    new TemplateVariable("STREET_NUMBER", string.Empty, typeof(System.String)),
                    new TemplateVariable("STREET_BOX", string.Empty, typeof(System.String)),
                    new TemplateVariable("ADDRESS", string.Empty, typeof(System.String)),
                    new TemplateVariable("POINT_OF_INTEREST", string.Empty, typeof(System.String)),
                    new TemplateVariable("DESCRIPTION", string.Empty, typeof(System.String))
                };
            }
        }

        /// <summary>
        /// The member varaible names in this class are named different than the documentation
        /// so we must replace them in the format template with the right member variable name.
        /// </summary>
        /// <param name="strFormatTemplate">Template with format</param>
        /// <returns></returns>
        private string m_ReplaceTemplateVariableNamesWithPropertyNames(string strFormatTemplate)
        {
            // Matches a '[' followed by optional whitespace and an identifier, and upper-cases the
            // whole match. For example "[ city_name]" becomes "[ CITY_NAME]" and later "[
            // CITYNAME]". Text outside the brackets keeps its case.
            string strReplacedTemplate = System.Text.RegularExpressions.Regex.Replace(strFormatTemplate, @"\[\s*[A-Za-z_]\w*", m => m.Value.ToUpperInvariant());
            // The Replace calls act on the whole template. Upper-case text outside the brackets
            // that contains one of these names is therefore rewritten as well.
            strReplacedTemplate = strReplacedTemplate.Replace("COUNTRY_NAME", "COUNTRYNAME");
            // This must run before the ADMINISTRATIVE_AREA_NAME replacement, because that name is
            // contained in this one. In the other order "SUB_" would be left in front of an
            // already replaced name.
            strReplacedTemplate = strReplacedTemplate.Replace("SUB_ADMINISTRATIVE_AREA_NAME", "SUBADMINISTRATIVEAREANAME");
            strReplacedTemplate = strReplacedTemplate.Replace("ADMINISTRATIVE_AREA_NAME", "ADMINISTRATIVEAREANAME");
            // Example: "[City_Name], [Country_Name]" becomes "[CITY_NAME], [COUNTRY_NAME]" after
            // the regex, and "[CITYNAME], [COUNTRYNAME]" once this line and the country line have
            // run.
            strReplacedTemplate = strReplacedTemplate.Replace("CITY_NAME", "CITYNAME");
            strReplacedTemplate = strReplacedTemplate.Replace("POSTAL_CODE_NUMBER", "POSTALCODENUMBER");
            strReplacedTemplate = strReplacedTemplate.Replace("STREET_NAME", "STREETNAME");
            strReplacedTemplate = strReplacedTemplate.Replace("STREET_NUMBER", "STREETNUMBER");
            // STREET_BOX, STREET_NAME and STREET_NUMBER do not contain one another, so their order
            // among these lines has no effect on the result.
            strReplacedTemplate = strReplacedTemplate.Replace("STREET_BOX", "STREETBOX");
            // POSITION, ADDRESS and DESCRIPTION have no underscore, so they already match the
            // property names and are left as they are.
            strReplacedTemplate = strReplacedTemplate.Replace("POINT_OF_INTEREST", "POINTOFINTEREST");
            // The template's text, spacing and any formats are returned as given. Only the
            // placeholder names have changed.
            return strReplacedTemplate;
        }

        #endregion
    }

}
