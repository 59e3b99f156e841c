namespace Privitix.Text
{
    /// <summary>
    /// Read-only lookup of template variables; ContainsKey lets callers check a key before using
    /// the indexer.
    /// </summary>
    public interface IVariableResolver
    {
        /// <summary>
        /// Gets a variable from the resolver.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        TemplateVariable this[string key]
        {
            get;
        }

        /// <summary>
        /// Check if there is a variable with the specified key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        bool ContainsKey(string key);
    }
}
