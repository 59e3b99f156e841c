/*
 * Carries a template string as event data; the private setter fixes it at construction, and null
 * is stored as given.
 */
namespace Privitix.Text
{
    using System;

    public class TemplateParserEventArgs : EventArgs
    {
        private string m_strTemplate;

        public TemplateParserEventArgs(string strTemplate)
        {
            this.Template = strTemplate;
        }

        public string Template
        {
            get
            {
                return this.m_strTemplate;
            }
            private set
            {
                this.m_strTemplate = value;
            }
        }
    }
}
