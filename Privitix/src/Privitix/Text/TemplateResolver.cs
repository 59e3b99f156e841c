/*
 * Adapts a TemplateParser to IVariableResolver: each lookup parses the bracketed key as a
 * one-variable template and reads the parser's ResolvedVariables, so every call reruns a parse.
 */
namespace Privitix.Text
{
    public class TemplateResolver : IVariableResolver
    {
        private readonly TemplateParser parser;

        public TemplateResolver(TemplateParser parser)
        {
            this.parser = parser;
        }

        public bool ContainsKey(string key)
        {
            this.parser.Parse("[" + key + "]");
            return (this.parser.ResolvedVariables.Count > 0);
        }

        public TemplateVariable this[string key]
        {
            get
            {
                this.parser.Parse("[" + key + "]");
                return this.parser.ResolvedVariables[0];
            }
        }
    }
}
