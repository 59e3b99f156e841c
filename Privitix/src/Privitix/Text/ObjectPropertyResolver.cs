/*
 * Lets a template look up the public properties of one object by name, ignoring case. The property
 * list is read once in the constructor, but values are read on each lookup, so later changes to
 * the object's property values are seen. ContainsKey and the indexer use the same case-insensitive
 * name match.
 */
using System;
using System.Reflection;

using Privitix.Text;

namespace Privitix.Text
{
    public class ObjectPropertyResolver : IVariableResolver
    {
        private object m_obj;
        private PropertyInfo[] m_propertyInfos = null;

        /// <summary>
        /// Private, so callers outside the class must go through the constructor that requires an
        /// object.
        /// </summary>
        private ObjectPropertyResolver()
        {
        }

        public ObjectPropertyResolver(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException("Object can not be null");
            }

            m_propertyInfos = obj.GetType().GetProperties();
            m_obj = obj;
        }

        #region IVariableResolver Members

        public TemplateVariable this[string key]
        {
            get { return m_getPropertyValueAsTemplateVariable(key); }
        }

        public bool ContainsKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentException("Parameter key can not be null");
            }

            bool bContainsKey = false;

            foreach (PropertyInfo info in m_propertyInfos)
            {
                if (info.Name.ToUpperInvariant().Equals(key.ToUpperInvariant()))
                {
                    bContainsKey = true;
                    break;
                }
            }

            return bContainsKey;
        }

        /// <summary>
        /// Returns null when no property matches instead of throwing. Double, int and string values
        /// become typed variables; any other type is stored as its ToString text, or null, together
        /// with the property type. The loop does not stop at a match, so if more than one property
        /// matches, the last one wins. The variable keeps the caller's spelling of the name.
        /// </summary>
        private TemplateVariable m_getPropertyValueAsTemplateVariable(string strPropertyName)
        {
            TemplateVariable templateVariable = null;

            foreach (PropertyInfo info in m_propertyInfos)
            {
                if (info.Name.ToUpperInvariant().Equals(strPropertyName.ToUpperInvariant()))
                {
                    object value = info.GetValue(m_obj, null);

                    if (info.PropertyType == typeof(double))
                    {
                        templateVariable = TemplateVariable.Create(strPropertyName, (double)value);
                    }
                    else if (info.PropertyType == typeof(int))
                    {
                        templateVariable = TemplateVariable.Create(strPropertyName, (int)value);
                    }
                    else if (info.PropertyType == typeof(string))
                    {
                        templateVariable = TemplateVariable.Create(strPropertyName, (string)value);
                    }
                    else
                    {
                        templateVariable = new TemplateVariable(strPropertyName, value != null ? value.ToString() : null, info.PropertyType);
                    }
                }
            }

            return templateVariable;
        }
        #endregion
    }
}
