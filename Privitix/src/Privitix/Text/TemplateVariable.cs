/*
 * Holds a key and a value kept as a string, along with the type the value came from and an
 * optional description, none of which change after construction. Constructors and factories turn a
 * null value into empty text and reject a null key or type. The FRVAL form is
 * "<length>,<value><type name>"; ToFRVALValueString writes it and FromFRVALValueString reads it
 * back, the length prefix letting the value hold any characters. Equality and hashing use all four
 * fields.
 */
namespace Privitix.Text
{
    using System;
    using System.Globalization;

    public class TemplateVariable
    {
        private readonly string m_strKey;
        private readonly string m_strValue;
        private readonly Type m_tValueType;
        private readonly string m_strDescription;

        private TemplateVariable()
        {
        }

        /// <summary>
        /// Invariant culture makes 1.5 always read "1.5", whatever the thread culture.
        /// </summary>
        public TemplateVariable(string strKey, double d) : this(strKey, d.ToString(CultureInfo.InvariantCulture), typeof(double))
        {
        }

        public TemplateVariable(string strKey, int i) : this(strKey, i.ToString(), typeof(int))
        {
        }

        /// <summary>
        /// A null value becomes empty text, and the description is set to empty.
        /// </summary>
        public TemplateVariable(string strKey, string strValue, Type tValueType)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey");
            }
            if (strValue == null)
            {
                strValue = string.Empty;
            }
            if (tValueType == null)
            {
                throw new ArgumentNullException("tValueType", "tValueType is null.");
            }
            this.m_strKey = strKey;
            this.m_strValue = strValue;
            this.m_tValueType = tValueType;
            this.m_strDescription = string.Empty;
        }

        public TemplateVariable(string strKey, string strValue, Type tValueType, string strDescription)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey", "strKey is null.");
            }
            if (string.IsNullOrEmpty(strValue))
            {
                strValue = string.Empty;
            }
            if (tValueType == null)
            {
                throw new ArgumentNullException("tValueType", "tValueType is null.");
            }
            if (string.IsNullOrEmpty(strDescription))
            {
                strDescription = string.Empty;
            }
            this.m_strKey = strKey;
            this.m_strValue = strValue;
            this.m_tValueType = tValueType;
            this.m_strDescription = strDescription;
        }

        public static TemplateVariable Create(string strKey, double d)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey");
            }
            return new TemplateVariable(strKey, d);
        }

        public static TemplateVariable Create(string strKey, int i)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey");
            }
            return new TemplateVariable(strKey, i);
        }

        public static TemplateVariable Create(string strKey, string strValue)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey");
            }
            if (string.IsNullOrEmpty(strValue))
            {
                strValue = string.Empty;
            }
            return new TemplateVariable(strKey, strValue, typeof(string));
        }

        /// <summary>
        /// Only value.ToString() is kept, with type string, so T itself is lost; a double passed as
        /// T uses the current culture, unlike Create(string, double).
        /// </summary>
        public static TemplateVariable Create<T>(string strKey, T value)
        {
            if (strKey == null)
            {
                throw new ArgumentNullException("strKey");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value", "value is null.");
            }
            return Create(strKey, value.ToString());
        }

        /// <summary>
        /// E.g. "5,helloSystem.String": the comma sits at index 1, giving length 5, and the rest
        /// "helloSystem.String" splits into the value "hello" and the type name "System.String". A
        /// missing comma, a bad number or a length past the end throws inside the try and comes out
        /// as FormatException. A null key or string throws ArgumentException first.
        /// </summary>
        public static TemplateVariable FromFRVALValueString(string strKey, string strFRVALValueString)
        {
            TemplateVariable templateVariable = null;
            if (strKey == null)
            {
                throw new ArgumentException("Key may not be null");
            }
            if (strFRVALValueString == null)
            {
                throw new ArgumentException("FRVAL value string may not be null");
            }
            try
            {
                // Only the first comma counts; the value after it may hold commas of its own.
                int index = strFRVALValueString.IndexOf(",");
                int iValueLength = int.Parse(strFRVALValueString.Substring(0, index));
                string strValueAndType = strFRVALValueString.Substring(index + 1, strFRVALValueString.Length - index - 1);
                string strValue = strValueAndType.Substring(0, iValueLength);
                string typeName = strValueAndType.Substring(strValue.Length, strValueAndType.Length - strValue.Length);
                // Type.GetType returns null for a name it can't find, and the constructor's null
                // check then throws, which the catch turns into the FormatException.
                Type tValueType = Type.GetType(typeName);
                templateVariable = new TemplateVariable(strKey, strValue, tValueType);
            }
            catch (Exception)
            {
                throw new FormatException("The FRVAL value string has wrong format. Val = " + strFRVALValueString);
            }
            return templateVariable;
        }

        public override bool Equals(object obj)
        {
            bool bEquals = false;
            TemplateVariable variable = obj as TemplateVariable;
            // All four fields must be equal; strings compare ordinally.
            if (variable != null && this.Key != null && variable.Key != null && this.Key.Equals(variable.Key) && this.Value != null && variable.Value != null && this.Value.Equals(variable.Value) && this.ValueType != null && variable.ValueType != null && this.ValueType.Equals(variable.ValueType) && this.Description != null && variable.Description != null)
            {
                bEquals = this.Description.Equals(variable.Description);
            }
            return bEquals;
        }

        public override int GetHashCode()
        {
            // Equal variables build the same concatenated string, so the hash agrees with Equals.
            return (this.Key + this.Value + this.ValueType.ToString() + this.Description).GetHashCode();
        }

        public string ToFRVALValueString()
        {
            // ValueType.ToString() gives the full name without assembly, e.g. "System.Double";
            // Type.GetType resolves such names only in the calling assembly or the core library.
            return this.Value.Length + "," + this.Value + this.ValueType.ToString();
        }

        public string Description
        {
            get
            {
                return this.m_strDescription;
            }
        }

        public string Key
        {
            get
            {
                return this.m_strKey;
            }
        }

        public string Value
        {
            get
            {
                return this.m_strValue;
            }
        }

        public Type ValueType
        {
            get
            {
                return this.m_tValueType;
            }
        }
    }
}
