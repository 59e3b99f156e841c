using System;

namespace Privitix.Serialization
{
    /// <summary>
    /// Marks property, field, struct, class, enum and interface as serializable, for objects/primitives 
    /// being serialized to fields/attributes to fields/attributes 
    ///	How/if objects should be serialized is up to the referring property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, Inherited = false, AllowMultiple = false)]
    public class SerializeAttribute : Attribute
    {
        /// <summary>
        /// Null when the parameterless constructor is used, and Name then stays null until
        /// assigned.
        /// </summary>
        string m_name;      // Name prefix of referring property
        /// <summary>
        /// Starts at -1, which numDecimals returns until a value is assigned.
        /// </summary>
        int m_numDecimals = -1;

        /// <summary>
        /// Characterize property as serialized with XML-element name.
        /// </summary>
        public SerializeAttribute() 
        {}

        /// <summary>
        /// Characterize property as serialized with a property name prefix.
        /// </summary>
        /// <param name="name"></param>
        public SerializeAttribute(string name) 
            : base()
        {
            // Only this constructor sets the name prefix at construction.
            m_name = name;
        }


        /// <summary>
        /// Name to use as attribute or element name prefix.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int numDecimals
        {
            get { return m_numDecimals; }
            set { m_numDecimals = value; }
        }

    }
}
